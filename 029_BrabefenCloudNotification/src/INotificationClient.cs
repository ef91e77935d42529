using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Notification
{
    public interface INotificationClient
    {

        /// <summary>
        /// Instructs notification service to send notification on given channel (through builtin handler e.g. SMS/Email) or through external KPI service.
        /// </summary>
        /// <param name="notificationEvent"></param>
        /// <returns></returns>
        [Obsolete("Please use SendNotificationAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken)", true)]
        Task SendNotificationAsync(NotificationEvent notificationEvent);
        
        /// <summary>
        /// Registers/Updates template on notification service for subject line and body.
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        [Obsolete("Please use RegisterNotificationTemplateAsync(NotificationTemplate template,CancellationToken cancellationToken)", true)]
        Task RegisterNotificationTemplateAsync(NotificationTemplate template);
        [Obsolete("Please use string GetNotificationTemplateAsync(templateId, Guid appId, string language, CancellationToken cancellationToken)", true)]
        Task<NotificationTemplate> GetNotificationTemplateAsync(String templateId, Guid appId, string language);



        /// <summary>
        /// Instructs notification service to send notification on given channel (through builtin handler e.g. SMS/Email) or through external KPI service.
        /// </summary>
        /// <param name="notificationEvent"></param>
        /// <returns></returns>
        Task SendNotificationAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken);

        /// <summary>
        /// Registers/Updates template on notification service for subject line and body.
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        Task RegisterNotificationTemplateAsync(NotificationTemplate template, CancellationToken cancellationToken);

        Task<NotificationTemplate> GetNotificationTemplateAsync(String templateId, Guid appId, string language,CancellationToken cancellationToken);

    }
}
