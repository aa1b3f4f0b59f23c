/*
 * Low-level S3 operations addressed by object key: list all objects, download or upload one, and
 * delete several.
 */
using System.Collections.Generic;
using System.IO;

namespace Microservices.Smev3Channels.HttpS3API
{
    public interface IHttpS3Client
    {
        ListFilesResponse ListFiles();

        DownloadFileResponse DownloadFile(string fileKey);

        UploadFileResponse UploadFile(string fileKey, Stream fileStream);

        DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys);
    }
}
