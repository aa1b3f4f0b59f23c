namespace Microservices.Smev3Channels.HttpS3API
{
    /// <summary>
    /// Connection settings of an HTTP S3 store. The path of ServiceURL names the bucket, e.g.
    /// http://host:port/bucket/.
    /// </summary>
    public class HttpS3Config
    {
        public string ServiceURL { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}
