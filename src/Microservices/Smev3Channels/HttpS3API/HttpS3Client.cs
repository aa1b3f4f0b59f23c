/*
 * Wraps an AmazonS3Client bound to one bucket taken from the configured address, and offers list,
 * download, upload and delete on that bucket. The constructor splits the address into endpoint and
 * bucket name and picks anonymous or basic credentials; each call then sends one request, except
 * listing, which pages until the store reports no more objects. Results are copied into the
 * HttpS3API response types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// S3 client for one bucket. The bucket is the first path segment of HttpS3Config.ServiceURL;
    /// requests go to the root of that address in path style. A missing key throws
    /// AmazonS3Exception with StatusCode NotFound.
    /// </summary>
    public class HttpS3Client : IHttpS3Client
    {
        private readonly AmazonS3Client _client;
        private readonly string _bucketName;

        public HttpS3Client(HttpS3Config config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            var url = new Uri(config.ServiceURL);
            _bucketName = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(_bucketName))
                throw new ArgumentException($"В адресе S3 \"{config.ServiceURL}\" не указано имя корзины.", nameof(config));

            var s3Config = new AmazonS3Config
            {
                ServiceURL = url.GetLeftPart(UriPartial.Authority),
                ForcePathStyle = true,
                AuthenticationRegion = "us-east-1"
            };
            // An empty login sends unsigned anonymous requests; a null password is signed as
            // empty.
            AWSCredentials credentials = string.IsNullOrEmpty(config.Login)
                ? (AWSCredentials)new AnonymousAWSCredentials()
                : new BasicAWSCredentials(config.Login, config.Password ?? "");
            _client = new AmazonS3Client(credentials, s3Config);
        }

        public ListFilesResponse ListFiles()
        {
            var result = new ListFilesResponse();
            var request = new ListObjectsV2Request { BucketName = _bucketName };
            ListObjectsV2Response response;
            do
            {
                response = _client.ListObjectsV2(request);
                if (response.S3Objects != null) result.S3Objects.AddRange(response.S3Objects);
                // Each page continues from the previous page's token until IsTruncated is false or
                // unset.
                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated == true);
            return result;
        }

        public DownloadFileResponse DownloadFile(string fileKey)
        {
            GetObjectResponse response = _client.GetObject(new GetObjectRequest { BucketName = _bucketName, Key = fileKey });
            // The returned object owns the GetObjectResponse: its stream stays readable until the
            // caller disposes it, which closes both.
            return new DownloadFileResponse(response)
            {
                HttpStatusCode = response.HttpStatusCode,
                ResponseStream = response.ResponseStream,
                S3FileName = Path.GetFileName(fileKey)
            };
        }

        public UploadFileResponse UploadFile(string fileKey, Stream fileStream)
        {
            PutObjectResponse response = _client.PutObject(new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = fileKey,
                InputStream = fileStream,
                AutoCloseStream = false
            });
            // Example: key uuid/report.xml gives S3Dir uuid; a key with no slash, or with only a
            // leading one, gives an empty S3Dir.
            int slash = fileKey.LastIndexOf('/');
            return new UploadFileResponse
            {
                HttpStatusCode = response.HttpStatusCode,
                S3Dir = slash > 0 ? fileKey.Substring(0, slash) : "",
                S3FilePath = fileKey
            };
        }

        public DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys)
        {
            DeleteObjectsResponse response = _client.DeleteObjects(new DeleteObjectsRequest
            {
                BucketName = _bucketName,
                Objects = fileKeys.Select(key => new KeyVersion { Key = key }).ToList()
            });
            return new DeleteFilesResponse
            {
                HttpStatusCode = response.HttpStatusCode,
                DeletedKeys = response.DeletedObjects?.Select(d => d.Key).ToList() ?? new List<string>()
            };
        }
    }
}
