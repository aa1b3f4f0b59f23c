using System.Collections.Generic;
using Amazon.S3.Model;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Objects of the bucket; S3Objects is empty, never null, when the bucket is empty.
    /// </summary>
    public class ListFilesResponse
    {
        public List<S3Object> S3Objects { get; set; } = new List<S3Object>();
    }
}
