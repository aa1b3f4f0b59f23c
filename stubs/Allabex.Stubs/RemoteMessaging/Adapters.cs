// Stand-in for the routing host's adapters and helpers (Allabex.RemoteMessaging.Adapters, .Lib.Mime):
// a WebClient that applies per-request settings, a share connection record, and MIME types by file name.
using System;
using System.Net;
using System.Net.Security;

namespace Allabex.RemoteMessaging.Adapters
{
	/// <summary>
	/// WebClient, применяющий к каждому запросу таймаут (в секундах), тип контента, куки,
	/// 100-Continue и проверку сертификата сервера.
	/// </summary>
	public class HttpClient : WebClient
	{
		private readonly RemoteCertificateValidationCallback certificateValidation;

		public HttpClient(RemoteCertificateValidationCallback certificateValidation)
		{
			this.certificateValidation = certificateValidation;
		}

		public int Timeout { get; set; } = 100;
		public string ContentType { get; set; }
		public bool PreAuthenticate { get; set; }
		public CookieContainer CookieContainer { get; set; }
		public bool Expect100Continue { get; set; }

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			if (Timeout > 0) request.Timeout = Timeout * 1000;
			request.PreAuthenticate = PreAuthenticate;
			if (ContentType != null) request.ContentType = ContentType;
			if (request is HttpWebRequest http)
			{
				http.CookieContainer = CookieContainer;
				http.ServicePoint.Expect100Continue = Expect100Continue;
				if (certificateValidation != null) http.ServerCertificateValidationCallback = certificateValidation;
			}
			return request;
		}
	}

	/// <summary>
	/// Подключение к сетевой папке. На этой машине входа в общие папки Windows нет: запись хранит только
	/// путь и время открытия, файл читается по пути как есть.
	/// </summary>
	public sealed class NetworkConnection : IDisposable
	{
		public string NetworkPath { get; private set; }
		public DateTime Created { get; private set; }

		public static NetworkConnection Open(string path, NetworkCredential credentials)
		{
			return new NetworkConnection { NetworkPath = path, Created = DateTime.Now };
		}

		public void Dispose()
		{
		}
	}
}

namespace Allabex.RemoteMessaging.Lib.Mime
{
	public static class Types
	{
		public static string GetMimeType(string fileName) => MimeKit.MimeTypes.GetMimeType(fileName);
	}
}
