using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Brabefen.CloudHelper
{
    /// <summary>
    /// Files for the file submit service's batch upload (api/v1.1/batchfileupload): one zip holding the files
    /// and Manifest.txt, a "parameters=" line per file naming its BatchFileName in the zip.
    /// </summary>
    public class BatchUpload
    {
        private readonly List<SendFile> _files = new List<SendFile>();

        public Guid CorrelationID { get; } = Guid.NewGuid();

        public void AddFiletoBatch(SendFile file) => _files.Add(file ?? throw new ArgumentNullException(nameof(file)));

        public async Task<HttpResponseMessage> SendFileBatch(string serviceUrl, string accessToken)
        {
            var zip = new MemoryStream();
            using (var archive = new Ionic.Zip.ZipFile())
            {
                var manifest = new StringBuilder();
                foreach (var file in _files)
                {
                    var batchName = Guid.NewGuid().ToString("n") + Path.GetExtension(file.FileName);
                    archive.AddEntry(batchName, file.Content);
                    manifest.AppendLine("parameters=" + file.GetParameters(new KeyValuePair<string, string>("BatchFileName", batchName)));
                }
                archive.AddEntry("Manifest.txt", manifest.ToString());
                archive.Save(zip);
            }
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                var content = new ByteArrayContent(zip.ToArray());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                form.Add(content, "batch", CorrelationID.ToString("n") + ".zip");
                if (!string.IsNullOrEmpty(accessToken) && accessToken != Guid.Empty.ToString())
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                return await client.PostAsync(serviceUrl, form).ConfigureAwait(false);
            }
        }
    }
}
