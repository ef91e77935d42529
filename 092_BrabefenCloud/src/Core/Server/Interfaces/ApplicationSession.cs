using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>A stored session of an application: its tokens and when the access token expires.</summary>
    [DataContract]
    public abstract class ApplicationSession : ITenantDataEntity
    {
        [SqlKey, DataMember] public Guid Id { get; set; }
        [DataMember] public string AppName { get; set; }
        [DataMember] public string AccessToken { get; set; }
        [DataMember] public string RefreshToken { get; set; }
        [DataMember] public DateTime? AccessTokenExpiry { get; set; }
        [DataMember] public string Tenant { get; set; }
        [DataMember] public DateTime? Created { get; set; }
        [DataMember] public DateTime? LastModified { get; set; }
    }

    public interface IAppLocalSessionManager
    {
        void StoreSession(ApplicationSession session);
        ApplicationSession FindSessionById(Guid sessionId);
        void EndInteractiveSession(Guid sessionId);
        ApplicationSession CreateNewSession(Guid sessionId, string accessToken, string refreshToken, string appName, DateTime? expiry);
        Task<ApplicationSession> RefreshSessionAsync(Guid sessionId);
        Task<ApplicationSession> EnsureSessionAsync(Guid sessionId);
        Task<ApplicationSession> EnsureSessionAsync(Guid sessionId, TimeSpan remainingTime);
    }

    public enum EntryType
    {
        None = 0,
        Information = 1,
        Info = Information,
        Warning = 2,
        Error = 3,
        ServerMessage = 4,
    }

    public interface IEmailAttachment : IDisposable
    {
        System.IO.Stream Stream { get; }
        string FileName { get; }
        string ContentType { get; }
    }

    /// <summary>A mail to send: addresses, subject, body and attachments.</summary>
    public interface IEmail : IDisposable
    {
        System.Collections.Generic.IReadOnlyList<string> To { get; }
        System.Collections.Generic.IReadOnlyList<string> Cc { get; }
        System.Collections.Generic.IReadOnlyList<string> Bcc { get; }
        string From { get; set; }
        string Subject { get; set; }
        string Body { get; set; }
        bool IsBodyHtml { get; set; }
        System.Collections.Generic.IReadOnlyList<IEmailAttachment> Attachments { get; }
        bool AddToAddress(string toAddress);
        bool AddCcAddress(string ccAddress);
        bool AddBccAddress(string bccAddress);
        bool AddAttachment(IEmailAttachment attachment);
        /// <summary>The mail as it is sent (a template filled in, for example).</summary>
        IEmail ComposeEmail();
    }

    /// <summary>SMTP settings that override the configured ones for one mail.</summary>
    public interface IMailSettings
    {
        string SmtpServer { get; }
        int SmtpPort { get; }
        string SmtpUsername { get; }
        string SmtpPwd { get; }
        bool SmtpUseSsl { get; }
        [Obsolete("Authentication is used whenever a user name is given.")]
        bool SmtpRequireAuthentication { get; }
    }

    public interface IEmailManager
    {
        void SendEmail(string toAddress, string subject, string body, string fromAddress, bool isHtml, System.Collections.Generic.List<string> attachments = null, IMailSettings mailSettings = null);
        void SendEmail(string toAddress, string templateName, string fromAddress, System.Collections.Generic.Dictionary<string, string> subjectPlaceholders, System.Collections.Generic.Dictionary<string, string> contentPlaceholders, string language = "en", bool isHtml = false, System.Collections.Generic.List<string> attachments = null, IMailSettings mailSettings = null);
        void SendEmail(IEmail email, IMailSettings mailSettings = null);
    }

    /// <summary>Sends metric values to the metric service.</summary>
    public interface IMetricServiceClient
    {
        Task SendMetricAsync(Guid metricId, double metricValue);
        Task SendMetricAsync(Guid metricId, double metricValue, string tenant = null);
        Task SendMetricAsync(Guid metricId, double metricValue, System.Threading.CancellationToken cancellationToken, string tenant = null);
        Task<double> GetTotalMetrics(Guid metricId);
        Task<double> GetTotalMetricsAsync(Guid metricId, System.Threading.CancellationToken cancellationToken, string tenant = null);
        Task<double> GetTotalMetricsByTenant(Guid metricId, string tenant);
    }

    public class FileDataTransferEventArgs : EventArgs
    {
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
        // the progress a connector reports while it copies a file's content (058)
        public Brabefen.Cloud.Core.Interfaces.ILocation FileSystemEntry { get; set; }
        public long CurrentBytes { get; set; }
        public object CustomContext { get; set; }
        public int PercentageProgress { get; set; }
        public long TransferRateTotal { get; set; }
        public long TransferRateCurrent { get; set; }
        public TimeSpan OpenTransferTime { get; set; }
        /// <summary>Set by the handler to stop the transfer.</summary>
        public bool Cancel { get; set; }
    }
}
