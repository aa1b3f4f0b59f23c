// Stand-in for Allabex.UploadService.Client's client of the primary-documents store: POSTs the file to
// {Url}/UploadService.ashx/UploadFile and returns the file link the service answers with.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Allabex.UploadService.Client.DTO;

namespace Allabex.UploadService.Client
{
	/// <summary>
	/// Клиент сервиса хранения файлов.
	/// </summary>
	public class UploadClient
	{
		private string authorization;

		public UploadClient(string url)
		{
			Url = url;
		}

		/// <summary>
		/// Адрес сервиса.
		/// </summary>
		public string Url { get; }

		/// <summary>
		/// Клиентские сертификаты для HTTPS.
		/// </summary>
		public X509CertificateCollection ClientCertificates { get; set; } = new X509CertificateCollection();

		/// <summary>
		/// Задает учетные данные: последующие запросы идут с Basic-авторизацией.
		/// </summary>
		public void Login(string user, string password)
		{
			authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
		}

		/// <summary>
		/// Загружает файл в сервис.
		/// </summary>
		/// <param name="system">Код системы-владельца файла.</param>
		/// <param name="info">Описание файла.</param>
		/// <param name="data">Содержимое файла (читается с текущей позиции).</param>
		/// <param name="compress">Сжатие при передаче; протоколом заглушки не используется.</param>
		/// <param name="checkExists">Проверка наличия файла в хранилище; протоколом заглушки не используется.</param>
		/// <returns>Ссылка на файл в сервисе.</returns>
		public string UploadFile(string system, UploadFileInfo info, Stream data, bool compress, bool checkExists)
		{
			string url = string.Format("{0}/UploadService.ashx/UploadFile?system={1}&fileName={2}&checksum={3}&size={4}",
				Url.TrimEnd('/'), Uri.EscapeDataString(system), Uri.EscapeDataString(info.FileName), Uri.EscapeDataString(info.Checksum ?? ""), info.Size);

			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/octet-stream";
			if (authorization != null) request.Headers[HttpRequestHeader.Authorization] = authorization;
			if (ClientCertificates != null) request.ClientCertificates.AddRange(ClientCertificates);
			if (data.CanSeek) request.ContentLength = data.Length - data.Position;

			try
			{
				using (Stream body = request.GetRequestStream()) data.CopyTo(body);
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					return reader.ReadToEnd().Trim();
				}
			}
			catch (WebException ex) when (ex.Response is HttpWebResponse response)
			{
				using (response)
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					throw new InvalidOperationException($"Ошибка загрузки файла \"{info.FileName}\" в сервис хранения: {(int)response.StatusCode} {response.StatusDescription} {reader.ReadToEnd()}", ex);
				}
			}
		}
	}
}
