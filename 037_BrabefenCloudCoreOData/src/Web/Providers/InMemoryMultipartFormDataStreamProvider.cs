using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Web.Providers
{
    /// <summary>Reads a multipart/form-data body into memory: form fields by name, file parts as they came.</summary>
    public class InMemoryMultipartFormDataStreamProvider : MultipartStreamProvider
    {
        private readonly List<bool> _isFormData = new List<bool>();

        public Dictionary<string, string> FormData { get; } = new Dictionary<string, string>();

        public List<HttpContent> Files { get; } = new List<HttpContent>();

        public override Stream GetStream(HttpContent parent, HttpContentHeaders headers)
        {
            var disposition = headers.ContentDisposition ?? throw new InvalidOperationException("A multipart part has no Content-Disposition header.");
            _isFormData.Add(string.IsNullOrEmpty(disposition.FileName));
            return new MemoryStream();
        }

        public override async Task ExecutePostProcessingAsync()
        {
            for (int i = 0; i < Contents.Count; i++)
            {
                if (_isFormData[i])
                    FormData[Contents[i].Headers.ContentDisposition.Name.Trim('"')] = await Contents[i].ReadAsStringAsync().ConfigureAwait(false);
                else
                    Files.Add(Contents[i]);
            }
        }
    }
}
