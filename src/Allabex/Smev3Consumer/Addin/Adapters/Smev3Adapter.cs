/*
 * Exchanges SOAP messages and the WSDL with an SMEV3 gateway over HTTP. Each call builds a request
 * in CreateRequest from the proxy, Expect100Continue and timeout properties, then runs it in
 * Execute, which sends the body, reads the whole response and maps failures to exceptions. A 500
 * response carrying a SOAP Fault is returned as a normal result, so callers read faults from the
 * returned XML.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Allabex.RemoteMessaging;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	/// <summary>
	/// Обмен SOAP-сообщениями со шлюзом СМЭВ3 по HTTP.
	/// </summary>
	public class Smev3Adapter
	{
		/// <summary>
		/// Прокси-сервер; null - соединение напрямую.
		/// </summary>
		public IWebProxy WebProxy { get; set; }

		/// <summary>
		/// Адрес шлюза.
		/// </summary>
		public Uri Url { get; set; }

		/// <summary>
		/// Таймаут запроса в секундах (0 - по умолчанию).
		/// </summary>
		public int Timeout { get; set; }

		/// <summary>
		/// Applied to the request's ServicePoint, which is shared by requests to the same host, so
		/// the last value set applies to all of them.
		/// </summary>
		public bool Expect100Continue { get; set; }

		public string SendAction { get; set; }

		public string GetAction { get; set; }

		public string AckAction { get; set; }

		/// <summary>
		/// Проверяет доступность шлюза запросом WSDL.
		/// </summary>
		public bool TryConnect(string wsdl, out Exception error)
		{
			error = null;
			try
			{
				// Any failure, including a malformed wsdl address, is reported through error
				// instead of being thrown.
				GetServiceWsdl(wsdl);
				return true;
			}
			catch (Exception ex)
			{
				error = ex;
				return false;
			}
		}

		/// <summary>
		/// Возвращает WSDL шлюза по адресу wsdl, а если он пустой, по адресу Url?wsdl.
		/// </summary>
		public string GetServiceWsdl(string wsdl)
		{
			Uri address = string.IsNullOrWhiteSpace(wsdl) ? new UriBuilder(Url) { Query = "wsdl" }.Uri : new Uri(wsdl);
			HttpWebRequest request = CreateRequest(address, "GET");
			return Encoding.UTF8.GetString(Execute(request, null, null, out _));
		}

		/// <summary>
		/// Отправляет SOAP-сообщение на Url и возвращает тело ответа. Заголовки headers
		/// (с Content-Type "text/xml; charset=utf-8", если он не задан) отправляются с запросом;
		/// SOAP Fault, полученный с кодом 500, возвращается как ответ.
		/// </summary>
		public byte[] SendBinMessage(byte[] data, string wsdl, ref NameValueCollection headers, ReliableToken token, out NameValueCollection responseHeaders)
		{
			if (data == null) throw new ArgumentNullException("data");

			headers = headers ?? new NameValueCollection();
			if (string.IsNullOrEmpty(headers["Content-Type"]))
				headers["Content-Type"] = "text/xml; charset=utf-8";

			HttpWebRequest request = CreateRequest(Url, "POST");
			foreach (string key in headers.AllKeys)
			{
				string value = headers[key];
				// Content-Type, Accept and User-Agent are restricted headers that HttpWebRequest
				// accepts only through its properties; Content-Length is skipped because Execute
				// sets it from the body.
				switch (key.ToLowerInvariant())
				{
					case "content-type":
						request.ContentType = value;
						break;
					case "accept":
						request.Accept = value;
						break;
					case "user-agent":
						request.UserAgent = value;
						break;
					case "content-length":
						break;
					default:
						request.Headers[key] = value;
						break;
				}
			}
			return Execute(request, data, token, out responseHeaders);
		}

		/// <summary>
		/// Отправляет SOAP-сообщение в кодировке UTF-8, см. SendBinMessage.
		/// </summary>
		public string SendMessage(string xml, string wsdl, ref NameValueCollection headers, ReliableToken token, out NameValueCollection responseHeaders)
		{
			byte[] response = SendBinMessage(Encoding.UTF8.GetBytes(xml), wsdl, ref headers, token, out responseHeaders);
			return Encoding.UTF8.GetString(response);
		}

		private HttpWebRequest CreateRequest(Uri address, string method)
		{
			var request = (HttpWebRequest)WebRequest.Create(address);
			request.Method = method;
			request.Proxy = WebProxy;
			request.ServicePoint.Expect100Continue = Expect100Continue;
			if (Timeout > 0)
			{
				// Seconds become milliseconds: Timeout 30 gives 30000 both for waiting on the
				// response and for reading or writing the streams.
				request.Timeout = Timeout * 1000;
				request.ReadWriteTimeout = Timeout * 1000;
			}
			return request;
		}

		private static byte[] Execute(HttpWebRequest request, byte[] body, ReliableToken token, out NameValueCollection responseHeaders)
		{
			token?.ThrowIfCancellationRequested();
			CancellationToken cancellation = token?.Token ?? CancellationToken.None;
			// Canceling the token aborts the request mid-transfer; disposing the registration
			// afterwards keeps a late cancel from aborting a finished request.
			using (cancellation.Register(request.Abort))
			{
				try
				{
					if (body != null)
					{
						// ContentLength must be set before the request stream is opened.
						request.ContentLength = body.Length;
						using (Stream stream = request.GetRequestStream())
							stream.Write(body, 0, body.Length);
					}
					using (var response = (HttpWebResponse)request.GetResponse())
					{
						responseHeaders = new NameValueCollection(response.Headers);
						return ReadBody(response);
					}
				}
				catch (WebException ex)
				{
					// An abort caused by the token also surfaces as WebException, so the token is
					// checked first to report cancellation rather than an HTTP error.
					token?.ThrowIfCancellationRequested();

					var errorResponse = ex.Response as HttpWebResponse;
					if (errorResponse == null)
					{
						// Without an HTTP response, only connect, DNS and proxy DNS failures
						// become ConnectionException; timeouts and other transport errors become
						// HttpException.
						if (ex.Status == WebExceptionStatus.ConnectFailure
							|| ex.Status == WebExceptionStatus.NameResolutionFailure
							|| ex.Status == WebExceptionStatus.ProxyNameResolutionFailure)
							throw new ConnectionException(string.Format("Нет соединения с \"{0}\": {1}", request.RequestUri, ex.Message), ex);
						throw new HttpException(ex);
					}

					if (errorResponse.StatusCode != HttpStatusCode.InternalServerError)
						throw new HttpException(ex);

					// Тело ответа 500 читается здесь, поэтому для ошибки оно добавляется в текст исключения.
					byte[] data = ReadBody(errorResponse);
					// A 500 whose body is a SOAP envelope containing Fault is returned with its
					// headers as if the call succeeded.
					if (IsSoapFault(data))
					{
						responseHeaders = new NameValueCollection(errorResponse.Headers);
						return data;
					}
					throw new HttpException(new WebException(
						string.Format("{0} {1}", ex.Message, Encoding.UTF8.GetString(data)), ex, ex.Status, ex.Response));
				}
			}
		}

		private static byte[] ReadBody(HttpWebResponse response)
		{
			using (Stream stream = response.GetResponseStream())
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private static bool IsSoapFault(byte[] data)
		{
			var doc = new XmlDocument { XmlResolver = null };
			try
			{
				using (var ms = new MemoryStream(data))
					doc.Load(ms);
			}
			catch (XmlException)
			{
				// An empty or non-XML body is not a fault, so the caller throws with the body
				// text.
				return false;
			}
			XmlElement envelope = doc.DocumentElement;
			// Fault is looked up anywhere under the envelope in the envelope's own namespace, so
			// both SOAP 1.1 and 1.2 envelopes match.
			return envelope.LocalName == "Envelope" && envelope.GetElementsByTagName("Fault", envelope.NamespaceURI).Count > 0;
		}
	}
}
