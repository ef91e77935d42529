using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Brabefen.StorageCommon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Runtime.InteropServices.WindowsRuntime;
using Amazon.S3.IO;

namespace Brabefen.AmazonAdapter
{
    /// <summary>
    /// A class for storing and retrieving files on Amazon
    /// </summary>
    public class AmazonStorage : IStorage
    {
        #region Fields

        private ConnectionStatus _ConnectionStatus;

        private AmazonS3Client _AmazonClient;

        private string _Bucket;

        #endregion

        #region Properties

        internal AmazonS3Client AmazonClient
        {
            get
            {
                return _AmazonClient;
            }
        }

        internal string Bucket
        {
            get
            {
                return _Bucket;
            }
        }

        public ConnectionStatus ConnectionStatus
        {
            get
            {
                return _ConnectionStatus;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates and returns a new AmazonStorage instance.
        /// This constructor is not visible to the public, instances 
        /// of this class should be created using the static StorageFactory class.
        /// </summary>
        internal AmazonStorage()
        {
            _ConnectionStatus = ConnectionStatus.None;
        }

        #endregion

        #region IStorage Members

        /// <summary>
        /// Connects to Amazon using the information provided by a
        /// connection data class
        /// </summary>
        /// <param name="connectionData">
        /// The type of object that should be passed is an AmazonConnectionData 
        /// object created by the connection data factory
        /// </param>
        public void Connect(IConnectionData connectionData)
        {
            AmazonConnectionData amazonConnectionData = connectionData as AmazonConnectionData;

            _ConnectionStatus = ConnectionStatus.Fail;   // stays so unless Connect ends well

            string host = amazonConnectionData.Host;
            string port = amazonConnectionData.Port;
            string accessKey = amazonConnectionData.AccessKey;
            string secretKey = amazonConnectionData.SecretKey;
            bool useSsl = amazonConnectionData.UseSsl;
            string proxy = amazonConnectionData.Proxy;
            _Bucket = amazonConnectionData.Bucket;

            AmazonS3Config config = new AmazonS3Config();
            config.UseHttp = !useSsl;
            if (port != null)
            {
                host += ":" + int.Parse(port);
            }
            config.ServiceURL = host ?? config.ServiceURL;

            if (!string.IsNullOrEmpty(proxy))
            {
                Uri uri = new Uri(proxy);
                config.ProxyHost = uri.Host;
                config.ProxyPort = uri.Port;
            }

            _AmazonClient = new AmazonS3Client(accessKey, secretKey, config);
            if (!_AmazonClient.ListBuckets().Buckets.Any(bucket => bucket.BucketName == _Bucket))
            {
                PutBucketRequest request = new PutBucketRequest();
                request.BucketName = _Bucket;
                _AmazonClient.PutBucket(request);
            }

            _ConnectionStatus = ConnectionStatus.Connected;
        }

        /// <summary>
        /// Closes the connection with the Amazon Instance. After a Close,
        /// the Store is no longer connected.
        /// </summary>
        public void Close()
        {
            _AmazonClient.Dispose();
            _Bucket = null;
            _AmazonClient = null;
            _ConnectionStatus = ConnectionStatus.Closed;
        }

        /// <summary>
        /// Saves the specified file.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <param name="file">The file.</param>
        public void Save(string folder, string name, byte[] file)
        {
            ValidateConnection();

            string key = Helpers.BuildFileSpec(folder, name);
            Stream stream = new MemoryStream(file);

            PutObjectRequest request = new PutObjectRequest();
            request.BucketName = _Bucket;
            request.Key = key;
            request.InputStream = stream;

            _AmazonClient.PutObject(request);
        }

        /// <summary>
        /// Saves the specified file.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <param name="fileStream">The filestream.</param>
        public void Save(string folder, string name, System.IO.Stream fileStream)
        {
            ValidateConnection();

            string key = Helpers.BuildFileSpec(folder, name);

            // Make stream seek
            MemoryStream memoryStream = new MemoryStream();
            byte[] buffer = new byte[1024 * 100]; // 100KB to transfer chuck
            int read = 0;
            do
            {
                read = fileStream.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    memoryStream.Write(buffer, 0, read);
                }
            }
            while (read > 0);
            memoryStream.Seek(0, SeekOrigin.Begin);
            Stream seekableStream = memoryStream;

            PutObjectRequest request = new PutObjectRequest();
            request.BucketName = _Bucket;
            request.Key = key;
            request.InputStream = seekableStream;

            _AmazonClient.PutObject(request);
        }

        /// <summary>
        /// Gets the file.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public byte[] Get(string folder, string name)
        {
            ValidateConnection();

            Stream stream = GetStream(folder, name);

            MemoryStream memoryStream = new MemoryStream();
            byte[] buffer = new byte[1024 * 100]; // 100KB to transfer chuck
            int read = 0;
            do
            {
                read = stream.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    memoryStream.Write(buffer, 0, read);
                }
            }
            while (read > 0);
            memoryStream.Capacity = (int)memoryStream.Length;
            return memoryStream.GetBuffer();
        }

        /// <summary>
        /// Gets the stream.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <param name="stream">Input or Output stream, or don't care.</param>
        /// <returns></returns>
        public Stream GetStream(string folder, string name, Stream stream = null)
        {
            ValidateConnection();

            string key = Helpers.BuildFileSpec(folder, name);

            GetObjectRequest request = new GetObjectRequest();
            request.BucketName = _Bucket;
            request.Key = key;

            MemoryStream memoryStream;
            using (var response = _AmazonClient.GetObject(request))
            {
                memoryStream = new MemoryStream();
                CopyStream(response.ResponseStream, memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
            }
            // The calling method must call Dispose
            // The using syntax calls Dispose when it exits automatically, but the response closes its stream on dispose :(
            return memoryStream;
        }

        public void DeleteDirectory(string directoryFullPath)
        {
            ValidateConnection();
            foreach (S3Object s3Object in ListFolder(FolderPrefix(directoryFullPath)))
            {
                DeleteObject(s3Object.Key);
            }


        }

        protected long CopyStream(Stream sourceStream, Stream destinationStream)
        {
            byte[] buffer = new byte[64 * 1024]; // 64 KB to transfer chuck
            int read = 0;
            long transferred = 0;
            do
            {
                read = sourceStream.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    transferred = transferred + read;
                    destinationStream.Write(buffer, 0, read);
                }
            }
            while (read > 0);
            return transferred;
        }

        /// <summary>
        /// Exists the specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public bool Exists(string folder, string name)
        {
            ValidateConnection();

            string prefix = Helpers.BuildFileSpec(folder, name);

            ListObjectsRequest request = new ListObjectsRequest();
            request.BucketName = _Bucket;
            request.Prefix = prefix;

            ListObjectsResponse response = _AmazonClient.ListObjects(request);

            foreach (S3Object s3Object in response.S3Objects)
            {
                // There's an object that REALLY exists: this one, or one inside it as a folder
                if (s3Object.Key == prefix || s3Object.Key.StartsWith(FolderPrefix(prefix), StringComparison.Ordinal))
                    return true;
            }

            // No matches
            return false;
        }

        /// <summary>
        /// Deletes the specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public bool Delete(string folder, string name)
        {
            ValidateConnection();

            string fullPath = Helpers.BuildFileSpec(folder, name);
            DeleteObject(fullPath);
            return true;
        }

        private void DeleteObject(string fullPath)
        {
            DeleteObjectRequest request = new DeleteObjectRequest();
            request.BucketName = _Bucket;
            request.Key = fullPath;
            _AmazonClient.DeleteObject(request);
        }

        public bool DirectoryExists(string folder)
        {
            return this.Exists(folder, string.Empty);
        }

        public bool IsConnected
        {
            get { return _ConnectionStatus == ConnectionStatus.Connected; }
        }

        public Stream OpenForWrite(string folder, string fileName)
        {
            string key = Helpers.BuildFileSpec(folder, fileName);
            S3FileInfo fileInfo = new S3FileInfo(_AmazonClient, _Bucket, key);
            return fileInfo.OpenWrite();
        }

        public Stream OpenForRead(string folder, string fileName)
        {
            string key = Helpers.BuildFileSpec(folder, fileName);

            S3FileInfo fileInfo = new S3FileInfo(_AmazonClient, _Bucket, key);
            return fileInfo.OpenRead();
        }

        /// <summary>
        /// Returns a list of subdirectories contained in the given directory
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public List<string> GetSubdirectories(String directoryPath)
        {

            List<string> subDirectories = new List<String>();

            string prefix = FolderPrefix(directoryPath);
            foreach (S3Object s3Object in ListFolder(prefix))
            {
                String[] split = s3Object.Key.Substring(prefix.Length).Split(new Char[] {'/'});
                if (split.Length >= 2)
                {
                    String subdir = split[0];
                    if (!subDirectories.Contains(subdir))
                    {
                        subDirectories.Add(subdir);
                    }
                }
            }
            return subDirectories;
        }

        public List<string> GetFilesInDirectory(String directoryPath)
        {
            List<string> files = new List<String>();

            string prefix = FolderPrefix(directoryPath);
            foreach (S3Object s3Object in ListFolder(prefix))
            {
                if (s3Object.Key.Substring(prefix.Length).Split(new Char[] {'/'}).Length <= 1)
                {
                    files.Add(Path.GetFileName(s3Object.Key));
                }
            }

            return files;
        }


        /// <summary>
        /// The key prefix of what lies under a folder: its path with one trailing "/", so that a
        /// sibling whose name begins the same is not taken in.
        /// </summary>
        private static string FolderPrefix(string folderPath)
        {
            return folderPath.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Every object whose key begins with the prefix, read page after page, as one listing returns at most one page of keys.
        /// </summary>
        private IEnumerable<S3Object> ListFolder(string prefix)
        {
            ListObjectsRequest request = new ListObjectsRequest();
            request.BucketName = _Bucket;
            request.Prefix = prefix;
            ListObjectsResponse response;
            do
            {
                response = _AmazonClient.ListObjects(request);
                foreach (S3Object s3Object in response.S3Objects)
                {
                    yield return s3Object;
                }
                request.Marker = response.NextMarker;
            }
            while (response.IsTruncated);
        }

        private void ValidateConnection()
        {
            if (ConnectionStatus != ConnectionStatus.Connected)
            {
                throw new InvalidOperationException("Amazon Adapter must be connected before it can be used. (ERR_NOT_CONNECTED)");
            }
        }

        #endregion
    }
}
