/*
 * Contract for the S3 file operations a channel adapter offers: uploading local files or byte
 * arrays, downloading by key with explicit credentials, listing and deleting stored files, and
 * accepting channel settings.
 */
using System.Collections.Generic;
using Microservices.Smev3Channels.HttpS3API;

namespace Allabex.Smev3Consumer.Addin.Adapters.HttpS3
{
    public interface IHttpS3Adapter
    {
        //------------------------------ Сервисные операции
        UploadFileResponse UploadFile(string filePath, string fileName = null, byte[] dataToSend = null, string customContentId = null);
        DownloadFileResponse DownloadFile(string login, string password, string fileName, string fileKey);
        ListFilesResponse ListFiles();
        DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys);
        void SetSettings(ServiceChannelSettings settings);
    }
}
