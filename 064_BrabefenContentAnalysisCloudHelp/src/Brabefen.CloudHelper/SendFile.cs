using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace Brabefen.CloudHelper
{
    /// <summary>
    /// One file for the file submit service (api/v1.1/fileupload): a multipart post of the file and its
    /// manifest, "parameters=" and the url-encoded "name:value,..." list the service reads.
    /// </summary>
    public class SendFile
    {
        private byte[] _content;
        private readonly List<KeyValuePair<string, string>> _fileParameters = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, string>> _eventParameters = new List<KeyValuePair<string, string>>();

        public string EventName { get; private set; }

        public void PrepareSingleFileTransfer(byte[] fileBytes)
        {
            _content = fileBytes ?? throw new ArgumentNullException(nameof(fileBytes));
        }

        public void AddParametertoSingleFile(string name, string value) => _fileParameters.Add(new KeyValuePair<string, string>(name, value));

        public void AddEventtoSingleFile(string eventName) => EventName = eventName;

        public void AddParametertoSingleFileEvent(string name, string value) => _eventParameters.Add(new KeyValuePair<string, string>(name, value));

        internal string FileName => _fileParameters.FirstOrDefault(p => p.Key == "FileName").Value ?? Guid.NewGuid().ToString("n");

        internal byte[] Content => _content;

        /// <summary>The manifest line: the file's and its event's parameters.</summary>
        internal string GetParameters(params KeyValuePair<string, string>[] extra)
        {
            var all = _fileParameters.Concat(_eventParameters).Concat(extra);
            if (!string.IsNullOrEmpty(EventName))
                all = all.Concat(new[] { new KeyValuePair<string, string>("Event", EventName) });
            return string.Join(",", all.Select(p => p.Key + ":" + p.Value));
        }

        public HttpResponseMessage SendSingleFile(string serviceUrl, string accessToken, string correlationId)
        {
            if (_content == null)
                throw new InvalidOperationException("No file prepared.");
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                var file = new ByteArrayContent(_content);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                form.Add(file, "file", Guid.NewGuid().ToString("n") + System.IO.Path.GetExtension(FileName));
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("parameters=" + HttpUtility.UrlEncode(GetParameters()))), "manifest", "manifest.txt");
                if (!string.IsNullOrEmpty(accessToken))
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                if (!string.IsNullOrEmpty(correlationId))
                    client.DefaultRequestHeaders.Add("X-Correlation-Id", correlationId);
                return client.PostAsync(serviceUrl, form).GetAwaiter().GetResult();
            }
        }
    }
}
