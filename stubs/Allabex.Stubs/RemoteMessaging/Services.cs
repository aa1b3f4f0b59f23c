// Stand-in for the routing host's service layer (Allabex.RemoteMessaging.Services): the message service a
// channel runs in, its settings, proxy, version interfaces, configuration errors and logging.
using System;
using System.IO;
using System.Net;

namespace Allabex.RemoteMessaging.Services
{
	public interface IMessageService
	{
		ServiceInfo GetInfo();
		ServiceConfig Config { get; }
	}

	public class ServiceConfig
	{
		public string TempDir { get; set; }
	}

	public class WebProxySettings
	{
		public string Address { get; set; }

		/// <summary>
		/// Прокси по адресу из настроек; без адреса запросы идут напрямую.
		/// </summary>
		public WebProxy CreateWebProxy() => string.IsNullOrEmpty(Address) ? new WebProxy() : new WebProxy(Address, true);
	}

	public class ServiceInfo
	{
		public WebProxySettings WebProxySettings { get; set; } = new WebProxySettings();
	}

	/// <summary>
	/// Сервис сообщений хоста: временный каталог и сведения о сервисе.
	/// </summary>
	public class MessageService : IMessageService
	{
		private readonly ServiceInfo info;

		public MessageService(string tempDir, string webProxy)
		{
			Directory.CreateDirectory(tempDir);
			Config = new ServiceConfig { TempDir = tempDir };
			info = new ServiceInfo { WebProxySettings = new WebProxySettings { Address = webProxy } };
		}

		public ServiceConfig Config { get; }
		public ServiceInfo GetInfo() => info;
	}

	public static class ServiceEnvironment
	{
		public static bool Expect100Continue { get; set; } = ServicePointManager.Expect100Continue;
	}

	public interface IVersion
	{
		string Version { get; }
		Version GetVersion();
		DateTime GetDate();
	}

	public interface ISidServiceVersion : IVersion
	{
	}
}

namespace Allabex.RemoteMessaging.Services.Config
{
	public class ConfigException : Exception
	{
		public ConfigException(string message, Exception inner = null) : base(message, inner) { }
	}
}

namespace Allabex.RemoteMessaging.Services.Logging
{
	public interface ILogger
	{
		void LogTrace(string message);
		void LogError(Exception error);
	}

	/// <summary>
	/// Журнал хоста: строки в стандартный вывод процесса.
	/// </summary>
	public static class Log
	{
		public static void Write(string level, string source, string message)
		{
			lock (Console.Out) Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{source}] {message}");
		}
	}
}
