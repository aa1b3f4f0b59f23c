/*
 * Moves files between this application and an HTTP S3 store through an IHttpS3Client, taking the
 * endpoint, login, password and proxy switch from the channel's settings. An upload hashes and
 * signs the content with the channel, stores it under a key built from a content GUID and the file
 * name, then lists the store to confirm that the key exists. A download tries the full key, then
 * its last segment, then lists the store to tell a missing file from some other failure. Whichever
 * of UploadFile or DownloadFile ran last leaves its client in _httpS3Client, and ListFiles and
 * DeleteFiles reuse it, so the credentials they use depend on call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allabex.RemoteMessaging.Services;
using Amazon.S3;
using Amazon.Runtime.Internal.Util;
using Microservices.Smev3Channels.HttpS3API;

namespace Allabex.Smev3Consumer.Addin.Adapters.HttpS3
{
    public class HttpS3Adapter : IHttpS3Adapter, IDisposable
    {
        /// <summary>
        /// Assigned by UploadFile and DownloadFile; ListFiles and DeleteFiles build one with the
        /// channel's credentials when neither has run yet.
        /// </summary>
        private IHttpS3Client _httpS3Client;
        private readonly ILogger _logger;
        private IMessageService service;
        private ServiceChannel channel;

        /// <summary>
        /// Holds the service and channel by reference; every settings property, the hash and the
        /// signature read through them, so both must be non-null until Dispose.
        /// </summary>
        public HttpS3Adapter(IMessageService service, ServiceChannel channel)
        {
            this.service = service;
            this.channel = channel;
        }

        public string Url
        {
            get { return this.channel.Settings.HttpS3Url; }
        }

        public string Login
        {
            get { return this.channel.Settings.HttpS3Login; }
        }

        public string Password
        {
            get { return this.channel.Settings.HttpS3Password; }
        }

        /// <summary>
        /// Null when the channel's UseWebProxy is off; otherwise a new proxy is built from the
        /// service's settings on every read.
        /// </summary>
        public System.Net.WebProxy WebProxy
        {
            get
            {
                if (this.channel.Settings.UseWebProxy)
                {
                    return this.service.GetInfo().WebProxySettings.CreateWebProxy();
                }
                return null;
            }
        }

        public void SetSettings(ServiceChannelSettings settings)
        {
        }

        public UploadFileResponse UploadFile(string filePath, string fileName = null, byte[] dataToSend = null, string customContentId = null)
        {
            var response = new UploadFileResponse();
            // Guid.Parse runs before the try, so a malformed customContentId surfaces as a raw
            // FormatException rather than as one of the wrapped errors below.
            var contentId = string.IsNullOrEmpty(customContentId)
                ? GuidGenerator.GenerateTimeBasedGuid()
                : Guid.Parse(customContentId);

            try
            {
                // When dataToSend is given it is sent instead of the file; filePath is then still
                // used for the default file name and in error messages.
                using (var stream = dataToSend == null ? (Stream)FileAdapter.ReadFile(filePath) : new MemoryStream(dataToSend))
                using (var ms = new MemoryStream())
                {
                    // Hash and signature are both taken over the full copied bytes; ToArray
                    // ignores Position, so resetting ms does not change what is signed.
                    stream.CopyTo(ms);
                    response.FileHash = channel.GetHash(ms.ToArray());
                    ms.Position = 0;
                    response.FileSignature = channel.SignData(ms.ToArray(), true);

                    // CopyTo left the source at its end; rewinding it lets the upload send the
                    // content from the first byte, which needs a seekable source stream.
                    stream.Position = 0;

                    fileName = fileName ?? Path.GetFileName(filePath);
                    var directory = response.S3Dir = contentId.ToString();
                    // Example: content id G and file name report.xml give S3Dir "G" and S3FilePath
                    // "G/report.xml", the same string as the key below; backslashes from
                    // Path.Combine become slashes.
                    var pathOnS3 = Path.Combine(directory, fileName).Replace("\\", "/");
                    response.S3FilePath = pathOnS3;

                    var key = $"{contentId}/{fileName}"; // Заранее знаем ожидаемый ключ

                    var config = new HttpS3Config
                    {
                        ServiceURL = this.Url,
                        Login = this.Login,
                        Password = this.Password
                    };

                    // Replaces any earlier client, so later ListFiles and DeleteFiles calls go
                    // back to the channel's credentials.
                    _httpS3Client = new HttpS3Client(config);
                    UploadFileResponse uploadResponse = _httpS3Client.UploadFile(key, stream);
                    response.HttpStatusCode = uploadResponse.HttpStatusCode;

                    // Универсальная проверка: убеждаемся, что файл существует на S3
                    var listResult = _httpS3Client.ListFiles();
                    // Matches the exact key, ignoring case; a missing key throws
                    // FileNotFoundException, which the general catch below wraps into a plain
                    // Exception.
                    var foundObj = listResult.S3Objects.FirstOrDefault(s3o =>
                        s3o.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

                    if (foundObj == null)
                    {
                        throw new FileNotFoundException($"Файл {fileName} не был загружен в S3.");
                    }

                    return response;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // The response holding this status is not returned; callers see only the new
                // exception, whose message carries the original as text with no InnerException.
                response.HttpStatusCode = ex.StatusCode;
                throw new AmazonS3Exception($"Ошибка загрузки {filePath} на S3: {ex}");
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при процессе загрузки {filePath}: {ex}");
            }
        }

        /// <summary>
        /// Uses the caller's login and password rather than the channel's, and keeps that client in
        /// _httpS3Client for later ListFiles and DeleteFiles.
        /// </summary>
        public DownloadFileResponse DownloadFile(string login, string password, string fileName, string fileKey)
        {
            var response = new DownloadFileResponse();

            try
            {
                var config = new HttpS3Config
                {
                    ServiceURL = this.Url,
                    Login = login,
                    Password = password
                };

                _httpS3Client = new HttpS3Client(config);

                try
                {
                    // Попытка скачать по полному ключу (в случае, когда пользователь предоставил StoredFileId)
                    response = DownloadFileInternal(fileKey, fileName);
                    return response;
                }
                catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound && fileKey.Contains("/"))
                {
                    // Если не найден по полному пути, пробуем вариант только с последней частью ключа
                    try
                    {
                        // Reached only for a 404 on a key that contains a slash: for
                        // "G/report.xml" the retry asks for "report.xml"; other failures go
                        // straight to the outer catches.
                        var altKey = System.IO.Path.GetFileName(fileKey);
                        response = DownloadFileInternal(altKey, fileName);
                        return response;
                    }
                    catch (Exception)
                    {
                        // Если снова не найден, даем диагностику
                        var listResult = _httpS3Client.ListFiles();
                        // SingleOrDefault throws if two keys match the name; that error and both
                        // exceptions thrown here pass to the outer catch (Exception) and are
                        // wrapped again.
                        var foundObj = listResult.S3Objects.SingleOrDefault(s3o =>
                            s3o.Key.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                            || s3o.Key.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));
                        if (foundObj == null)
                        {
                            throw new FileNotFoundException($"Файл {fileName} не найден в S3.");
                        }
                        throw new Exception("Ошибка при повторной попытке скачивания файла", ex);
                    }
                }
            }
            catch (AmazonS3Exception ex)
            {
                response.HttpStatusCode = ex.StatusCode;
                // Reached for a non-404 error, or for a 404 on a key without a slash; the original
                // stays as InnerException.
                throw new AmazonS3Exception($"Ошибка при скачивании файла {fileKey}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"Общая ошибка при скачивании файла {fileKey}: {ex.Message}", ex);
            }
        }

        // Вспомогательный метод для попытки скачивания файла по указанному ключу
        private DownloadFileResponse DownloadFileInternal(string key, string fileName)
        {
            var response = new DownloadFileResponse();
            // A non-OK status becomes an AmazonS3Exception carrying that status, which is what
            // lets DownloadFile's 404 filter start the fallback.
            using (var downloadResponse = _httpS3Client.DownloadFile(key))
            {
                response.HttpStatusCode = downloadResponse.HttpStatusCode;
                if (downloadResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (var ms = new MemoryStream())
                    {
                        // The whole body is buffered in memory; S3FileName reports the requested
                        // name, not the key that was actually read.
                        downloadResponse.ResponseStream.CopyTo(ms);
                        response.FileContent = ms.ToArray();
                        response.S3FileName = fileName;
                    }
                }
                else
                {
                    throw new AmazonS3Exception($"Ошибка при скачивании файла {key}, статус: {downloadResponse.HttpStatusCode}") { StatusCode = downloadResponse.HttpStatusCode };
                }
            }
            return response;
        }

        /// <summary>
        /// Built lazily from the channel's settings, and only when no upload or download has set a
        /// client yet.
        /// </summary>
        private IHttpS3Client Client => _httpS3Client ?? (_httpS3Client = new HttpS3Client(new HttpS3Config { ServiceURL = this.Url, Login = this.Login, Password = this.Password }));

        public ListFilesResponse ListFiles()
        {
            try
            {
                return Client.ListFiles();
            }
            catch (AmazonS3Exception ex)
            {
                // Only the message is kept; the original exception and its status code are
                // dropped. Other errors are wrapped with their full text.
                throw new AmazonS3Exception("S3 ошибка: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception($"Возникла ошибка при перечислении файлов с S3: {ex}");
            }
        }

        public DeleteFilesResponse DeleteFiles(IEnumerable<string> fileKeys)
        {
            try
            {
                return Client.DeleteFiles(fileKeys);
            }
            catch (AmazonS3Exception ex)
            {
                throw new AmazonS3Exception("S3 ошибка при удалении файлов: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception($"Возникла ошибка при удалении файлов с S3: {ex}");
            }
        }

        /// <summary>
        /// Only clears the references; the S3 client stays in place, and any later use of Url,
        /// Login, Password, WebProxy or UploadFile's hashing throws NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            this.service = null;
            this.channel = null;
        }
    }
}
