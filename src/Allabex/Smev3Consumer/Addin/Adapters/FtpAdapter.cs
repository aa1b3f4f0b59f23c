using System;
using System.IO;
using System.Net;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services;
using FluentFTP;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	/// <summary>
	/// Передача вложений через FTP-сервер канала (SMEV3CONS.FTP.*): файл лежит в папке
	/// /{uuid}/{имя файла} относительно адреса сервера. Каждая операция открывает свое соединение
	/// в пассивном режиме.
	/// </summary>
	public class FtpAdapter : IDisposable
	{
		private IMessageService service;
		private ServiceChannel channel;

		public FtpAdapter(IMessageService service, ServiceChannel channel)
		{
			if (channel == null) throw new ArgumentNullException("channel");

			this.service = service;
			this.channel = channel;
		}

		/// <summary>
		/// Ход загрузки файла на FTP.
		/// </summary>
		public event EventHandler<FtpProgressEventArgs> UploadProgress;

		/// <summary>
		/// Ход скачивания файла с FTP.
		/// </summary>
		public event EventHandler<FtpProgressEventArgs> DownloadProgress;

		/// <summary>
		/// Возвращает новый GUID версии 1 (по времени).
		/// </summary>
		public static Guid GenerateTimeBasedGuid()
		{
			return GuidGenerator.GenerateTimeBasedGuid();
		}

		/// <summary>
		/// Загружает файл в новую папку FTP-сервера: contentId, если указан, иначе GUID по времени.
		/// </summary>
		/// <param name="path">Путь к файлу (читается, если data не задан).</param>
		/// <param name="credentials">Учетные данные сетевой папки, если path в ней.</param>
		/// <param name="token">Токен отмены.</param>
		/// <param name="fileName">Имя файла на FTP (по умолчанию имя файла path).</param>
		/// <param name="data">Содержимое файла.</param>
		/// <param name="contentId">Имя папки на FTP.</param>
		public FtpUploadResult UploadFile(string path, NetworkCredential credentials, ReliableToken token, string fileName, byte[] data, string contentId)
		{
			if (data == null)
			{
				if (credentials != null && path.StartsWith(@"\\"))
					FileAdapter.OpenShareConnection(Path.GetDirectoryName(path), credentials);
				data = File.ReadAllBytes(path);
			}
			fileName = fileName ?? Path.GetFileName(path);
			string dir = string.IsNullOrEmpty(contentId) ? GenerateTimeBasedGuid().ToString() : contentId;
			string remotePath = GetRemotePath(dir, fileName);

			var result = new FtpUploadResult
			{
				FtpDir = dir,
				FtpFilePath = remotePath,
				FileHash = channel.GetHash(data),
				FileSignature = channel.SignData(data, true)
			};

			token?.ThrowIfCancellationRequested();
			using (FtpClient client = CreateClient(channel.Settings.FtpLogin, channel.Settings.FtpPassword))
			{
				client.Connect();
				token?.ThrowIfCancellationRequested();

				long size = data.Length;
				FtpStatus status = client.UploadBytes(data, remotePath, FtpRemoteExists.Overwrite, true,
					p => UploadProgress?.Invoke(this, new FtpProgressEventArgs(fileName, size, (int)p.Progress)));
				if (status != FtpStatus.Success)
					throw new InvalidOperationException(string.Format("Не удалось загрузить файл \"{0}\" на FTP ({1}).", remotePath, status));
			}
			return result;
		}

		/// <summary>
		/// Скачивает файл /{uuid}/{fileName} с FTP-сервера. Пустой user заменяется логином и
		/// паролем из настроек канала.
		/// </summary>
		public FtpDownloadResult DownloadFile(string uuid, string fileName, string user, string password, ReliableToken token)
		{
			string remotePath = GetRemotePath(uuid, fileName);
			bool useSettings = string.IsNullOrEmpty(user);

			token?.ThrowIfCancellationRequested();
			using (FtpClient client = CreateClient(useSettings ? channel.Settings.FtpLogin : user, useSettings ? channel.Settings.FtpPassword : password))
			{
				client.Connect();
				long size = Math.Max(client.GetFileSize(remotePath), 0);
				token?.ThrowIfCancellationRequested();

				if (!client.DownloadBytes(out byte[] bytes, remotePath, 0,
					p => DownloadProgress?.Invoke(this, new FtpProgressEventArgs(fileName, size, (int)p.Progress))))
					throw new InvalidOperationException(string.Format("Не удалось скачать файл \"{0}\" с FTP.", remotePath));

				return new FtpDownloadResult { FtpFileName = fileName, FileContent = bytes };
			}
		}

		private string GetRemotePath(string dir, string fileName)
		{
			string basePath = Uri.UnescapeDataString(channel.Settings.FtpUrl.AbsolutePath).TrimEnd('/');
			return string.Format("{0}/{1}/{2}", basePath, dir, fileName);
		}

		private FtpClient CreateClient(string login, string password)
		{
			Uri url = channel.Settings.FtpUrl;
			var client = new FtpClient(url.Host, string.IsNullOrEmpty(login) ? "anonymous" : login, password ?? "", url.Port);
			client.Config.DataConnectionType = FtpDataConnectionType.PASV;

			// Нулевой таймаут оставляет значения FluentFTP по умолчанию.
			int timeout = (int)channel.Settings.FtpTimeout.TotalMilliseconds;
			if (timeout > 0)
			{
				client.Config.ConnectTimeout = timeout;
				client.Config.ReadTimeout = timeout;
				client.Config.DataConnectionConnectTimeout = timeout;
				client.Config.DataConnectionReadTimeout = timeout;
			}
			return client;
		}

		public void Dispose()
		{
			service = null;
			channel = null;
		}
	}
}
