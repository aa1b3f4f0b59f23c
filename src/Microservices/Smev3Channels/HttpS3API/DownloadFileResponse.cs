using System;
using System.IO;
using System.Net;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Result of a download. ResponseStream reads the object body until the response is disposed.
    /// </summary>
    public class DownloadFileResponse : IDisposable
    {
        private IDisposable _source;

        public DownloadFileResponse()
        {
        }

        public DownloadFileResponse(IDisposable source)
        {
            _source = source;
        }

        public HttpStatusCode HttpStatusCode { get; set; }

        public Stream ResponseStream { get; set; }

        public byte[] FileContent { get; set; }

        public string S3FileName { get; set; }

        public void Dispose()
        {
            ResponseStream?.Dispose();
            _source?.Dispose();
            _source = null;
        }
    }
}
