/*
 * Sends text or binary HTTP requests through a fresh HttpClient for each call, while the proxy,
 * timeout, cookie container, Expect100Continue flag and certificate callback stay on the adapter
 * and are shared by every call. Each public method applies the optional headers, content type and
 * credentials with pre-authentication turned on, performs one request and copies the response
 * headers out before the client is disposed. A WebException from any call is passed through
 * CatchWebException, so callers see either a ConnectionException or an HttpException.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	public class WebAdapter : IDisposable
	{
		private CookieContainer _cookieContainer;
		/// <summary>
		/// Stays null unless the channel's HttpTrustAll setting is on; then it accepts every server
		/// certificate.
		/// </summary>
		private RemoteCertificateValidationCallback _certificateValidation = null;

		public WebAdapter(ServiceChannel channel)
		{
			_channel = channel;
			this._cookieContainer = new CookieContainer();
			if (channel.Settings.HttpTrustAll)
				_certificateValidation = (sender, certificate, chain, sslPolicyErrors) => true;
			// A temporary client is built only to read its default timeout, which becomes the
			// starting value of Timeout.
			using (HttpClient httpClient = new HttpClient(_certificateValidation))
				this.Timeout = httpClient.Timeout;
			// Taken from the environment at construction; changing the property later affects only
			// clients opened afterwards.
			Expect100Continue = ServiceEnvironment.Expect100Continue;
		}

		public System.Net.IWebProxy WebProxy { get; set; }

		public int Timeout { get; set; }

		public bool Expect100Continue { get; set; }

		/// <summary>
		/// Only this method rejects a null or empty body with ArgumentException; the other request
		/// methods do no such check.
		/// </summary>
		public string SendText(
			string address,
			string request,
			string contentType,
			NameValueCollection requestHeaders,
			out NameValueCollection responseHeaders,
			ICredentials credentials = null)
		{
			if (string.IsNullOrEmpty(request))
				throw new ArgumentException("Отсутствует текст запроса", nameof(request));

			responseHeaders = null;

			try
			{
				using (HttpClient httpClient = this.OpenConnection())
				{
					if (requestHeaders != null)
						httpClient.Headers.Add(requestHeaders);
					if (contentType != null)
						httpClient.ContentType = contentType;
					httpClient.PreAuthenticate = true;
					httpClient.Credentials = credentials;
					string response = httpClient.UploadString(address, request);
					// The headers are copied into a new collection because the client, and with it
					// its headers, is disposed at the end of the using block.
					responseHeaders = new NameValueCollection(httpClient.ResponseHeaders);
					return response;
				}
			}
			catch (WebException ex)
			{
				throw this.CatchWebException(ex);
			}
		}

		public string DownloadText(
			string address,
			string contentType,
			NameValueCollection requestHeaders,
			out NameValueCollection responseHeaders,
			ICredentials credentials = null)
		{
			responseHeaders = null;
			try
			{
				using (HttpClient httpClient = this.OpenConnection())
				{
					if (requestHeaders != null)
						httpClient.Headers.Add(requestHeaders);
					if (contentType != null)
						httpClient.ContentType = contentType;
					httpClient.PreAuthenticate = true;
					httpClient.Credentials = credentials;
					string rawData = httpClient.DownloadString(address);
					responseHeaders = new NameValueCollection(httpClient.ResponseHeaders);
					return rawData;
				}
			}
			catch (WebException ex)
			{
				throw this.CatchWebException(ex);
			}
		}

		public byte[] SendBin(
			string address,
			byte[] request,
			string contentType,
			NameValueCollection requestHeaders,
			out NameValueCollection responseHeaders,
			ICredentials credentials = null)
		{
			responseHeaders = null;
			try
			{
				using (HttpClient httpClient = this.OpenConnection())
				{
					if (requestHeaders != null)
						httpClient.Headers.Add(requestHeaders);
					if (contentType != null)
						httpClient.ContentType = contentType;
					httpClient.PreAuthenticate = true;
					httpClient.Credentials = credentials;
					byte[] response = httpClient.UploadData(address, request);
					responseHeaders = new NameValueCollection(httpClient.ResponseHeaders);
					return response;
				}
			}
			catch (WebException ex)
			{
				throw this.CatchWebException(ex);
			}
		}

		public byte[] DownloadBin(
			string address,
			string contentType,
			NameValueCollection requestHeaders,
			out NameValueCollection responseHeaders,
			ICredentials credentials = null)
		{
			responseHeaders = null;
			try
			{
				using (HttpClient httpClient = this.OpenConnection())
				{
					if (requestHeaders != null)
						httpClient.Headers.Add(requestHeaders);
					if (contentType != null)
						httpClient.ContentType = contentType;
					httpClient.PreAuthenticate = true;
					httpClient.Credentials = credentials;
					byte[] response = httpClient.DownloadData(address);
					responseHeaders = new NameValueCollection(httpClient.ResponseHeaders);
					return response;
				}
			}
			catch (WebException ex)
			{
				throw this.CatchWebException(ex);
			}
		}

		/// <summary>
		/// Every call gets a new client, but all of them share one cookie container, so cookies set
		/// by one response are sent again with later requests from the same adapter. Text is
		/// encoded as UTF-8.
		/// </summary>
		private HttpClient OpenConnection()
		{
			HttpClient connection = new HttpClient(_certificateValidation)
			{
				Proxy = this.WebProxy,
				Timeout = this.Timeout,
				Encoding = Encoding.UTF8,
				CookieContainer = this._cookieContainer,
				Expect100Continue = this.Expect100Continue
			};
			return connection;
		}

		/// <summary>
		/// Returns the exception rather than throwing it, so each caller keeps its own throw.
		/// ConnectFailure and ConnectionClosed are reported as ConnectionException wrapping the
		/// HttpException; every other status yields the HttpException alone.
		/// </summary>
		private Exception CatchWebException(WebException ex)
		{
			HttpException exception = new HttpException(ex);
			if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed)
				return new ConnectionException("Ошибка подключения к сервису.", exception);
			return exception;
		}

		#region Dispose

		private ServiceChannel _channel;
		private bool _disposed = false;

		/// <summary>
		/// Drops the channel reference, then runs the shared cleanup and skips finalization.
		/// </summary>
		public void Dispose()
		{
			_channel = null;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The flag makes repeated calls do nothing. Managed fields are cleared only on an explicit
		/// Dispose, not from the finalizer.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing)
			{
				_cookieContainer = null;
			}

			_disposed = true;
		}

		~WebAdapter() => Dispose(false);

		#endregion
	}
}
