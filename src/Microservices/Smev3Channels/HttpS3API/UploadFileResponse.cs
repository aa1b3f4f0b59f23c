using System.Net;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Result of an upload; S3FilePath is the object key and S3Dir its folder part.
    /// </summary>
    public class UploadFileResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public byte[] FileHash { get; set; }

        public byte[] FileSignature { get; set; }

        public string S3Dir { get; set; }

        public string S3FilePath { get; set; }
    }
}
