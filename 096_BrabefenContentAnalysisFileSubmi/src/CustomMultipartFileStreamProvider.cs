/*
 * Names each saved multipart section after its Content-Disposition file name, with surrounding
 * quotes stripped and only the last path segment kept, so "C:\temp\a.txt" becomes a.txt. A blank
 * name gets a new 32-character hex GUID instead.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Brabefen.ContentAnalysis.FileSubmitService
{
    public class CustomMultipartFileStreamProvider : MultipartFileStreamProvider
    {
        public CustomMultipartFileStreamProvider(string path)
            : base(path)
        {
        }

        public override string GetLocalFileName(HttpContentHeaders headers)
        {
            var fileName = headers.ContentDisposition.FileName;

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileName(fileName.Trim('"'));
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Guid.NewGuid().ToString("n");
            }

            return fileName;
        }
    }
}
