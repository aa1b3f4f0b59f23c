// Stand-in for the routing host's core types (Allabex.RemoteMessaging): cancellation tokens, the host's
// exceptions, value parsing, credentials and message checks.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.RemoteMessaging
{
	/// <summary>
	/// Признак отмены операций канала.
	/// </summary>
	public class CancelToken : IDisposable
	{
		[Flags]
		public enum CancelEvent
		{
			QueueScanCancel = 1,
			PingCancel = 2,
		}

		private readonly CancellationTokenSource source = new CancellationTokenSource();

		public CancelToken(CancelEvent events = 0) { Events = events; }

		public CancelEvent Events { get; }
		public CancellationToken Token => source.Token;
		public bool IsCancellationRequested => source.IsCancellationRequested;
		public event EventHandler Cancelled;

		public void ThrowIfCancellationRequested()
		{
			if (source.IsCancellationRequested) throw new OperationCanceledException();
		}

		public void Cancel()
		{
			if (source.IsCancellationRequested) return;
			source.Cancel();
			Cancelled?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose() => source.Dispose();
	}

	/// <summary>
	/// Признак отмены, передаваемый в операции канала хостом.
	/// </summary>
	public class ReliableToken : CancelToken
	{
		public ReliableToken(CancelEvent events = 0) : base(events) { }
	}

	public class MessageException : Exception
	{
		public MessageException(string message, Exception inner = null) : base(message, inner) { }
	}

	public class MessageContentException : MessageException
	{
		public MessageContentException(string message, Exception inner = null) : base(message, inner) { }
	}

	public class ConnectionException : Exception
	{
		public ConnectionException(string message, Exception inner = null) : base(message, inner) { }
	}

	/// <summary>
	/// Ошибка HTTP: текст содержит статус ответа и описание ошибки.
	/// </summary>
	public class HttpException : Exception
	{
		public HttpException(WebException error)
			: base(error.Response is HttpWebResponse response ? $"{(int)response.StatusCode} {response.StatusDescription}: {error.Message}" : error.Message, error) { }
	}

	public static class ExceptionExtensions
	{
		/// <summary>
		/// Оборачивает исключение для передачи хосту (как есть).
		/// </summary>
		public static Exception Wrap(this Exception error) => error;

		/// <summary>
		/// Сообщения исключения и всех вложенных.
		/// </summary>
		public static string AllMessages(this Exception error)
		{
			var messages = new System.Collections.Generic.List<string>();
			for (var e = error; e != null; e = e.InnerException) messages.Add(e.Message);
			return string.Join(" ", messages);
		}
	}

	/// <summary>
	/// Разбор значений настроек.
	/// </summary>
	public static class Parser
	{
		public static string ParseString(string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

		public static bool ParseBool(string value, bool defaultValue)
		{
			switch (value?.Trim().ToLowerInvariant())
			{
				case "yes": case "true": case "1": return true;
				case "no": case "false": case "0": return false;
				default: return defaultValue;
			}
		}

		public static int ParseInt(string value, int defaultValue) => int.TryParse(value, out int result) ? result : defaultValue;

		public static TimeSpan? ParseTime(string value, TimeSpan? defaultValue) => TimeSpan.TryParse(value, out TimeSpan result) ? result : defaultValue;

		public static Uri ParseUri(string value, UriKind kind, Uri defaultValue) => Uri.TryCreate(value, kind, out Uri result) ? result : defaultValue;
	}

	/// <summary>
	/// Учетные данные в виде "login:password".
	/// </summary>
	public class CredentialInfo
	{
		public string Login { get; set; }
		public string Password { get; set; }

		public static CredentialInfo Parse(string value)
		{
			int i = value.IndexOf(':');
			if (i <= 0) throw new FormatException($"Учетные данные \"{value}\" должны иметь вид login:password.");
			return new CredentialInfo { Login = value.Substring(0, i), Password = value.Substring(i + 1) };
		}
	}

	/// <summary>
	/// Проверки сообщений, принимаемых и отдаваемых каналом.
	/// </summary>
	public static class MessageValidator
	{
		public static void CheckReceiveMessage(ChannelInfo info, Message msg)
		{
			if (msg == null) throw new ArgumentNullException(nameof(msg));
			if (msg.Channel != info.VirtAddress) throw new MessageException($"Сообщение {msg} адресовано каналу \"{msg.Channel}\", а не \"{info.VirtAddress}\".");
		}

		public static void CheckCommandMessage(ChannelInfo info, Message msg)
		{
			CheckReceiveMessage(info, msg);
			if (msg.Type != "COMMAND") throw new MessageException($"Сообщение {msg} не является командой.");
		}

		public static void CheckResponseMessage(ChannelInfo info, Message msg)
		{
			if (msg.Direction != "OUT" || msg.Channel != info.VirtAddress) throw new MessageException($"Ответ {msg} не является исходящим сообщением канала \"{info.VirtAddress}\".");
			if (string.IsNullOrEmpty(msg.To)) throw new MessageException($"У ответа {msg} не указан получатель.");
		}
	}
}
