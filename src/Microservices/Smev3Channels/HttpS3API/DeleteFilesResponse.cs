using System.Collections.Generic;
using System.Net;

namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Result of a delete: the keys the store reports as deleted.
    /// </summary>
    public class DeleteFilesResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public List<string> DeletedKeys { get; set; } = new List<string>();
    }
}
