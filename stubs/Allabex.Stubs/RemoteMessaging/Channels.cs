// Stand-in for the routing host's channel runtime (Allabex.RemoteMessaging.Services.Channels): how the
// host describes, creates, opens, runs, stops and closes a channel, keeps its messages (PostgreSQL through
// NHibernate, from the channel's MSGBOX.* settings) and hands messages to it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Allabex.RemoteMessaging.Commands;
using Allabex.RemoteMessaging.Data;
using Allabex.RemoteMessaging.Services.Config;
using Allabex.RemoteMessaging.Services.Logging;
using Newtonsoft.Json;

namespace Allabex.RemoteMessaging.Commands
{
	public interface IMessageCommand
	{
		string Name { get; }
		int? Execute(Services.Channels.IChannelRuntime channel, int msgLink, ReliableToken reliable, params object[] args);
	}
}

namespace Allabex.RemoteMessaging.Services.Channels
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ChannelDescriptionAttribute : Attribute
	{
		public ChannelDescriptionAttribute(string name, string typeName)
		{
			Name = name;
			TypeName = typeName;
		}

		public string Name { get; }
		public string TypeName { get; }
		public string RealAddress { get; set; }
		public int Timeout { get; set; }
		public string IconName { get; set; }
		public bool AllowMultipleInstances { get; set; }
		public bool IsolatedDomain { get; set; }
		public string Comment { get; set; }
		/// <summary>
		/// Список свойств канала в виде JSON.
		/// </summary>
		public string Properties { get; set; }
	}

	public class ChannelProperty
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Value { get; set; }
		public string DefaultValue { get; set; }
		public string Format { get; set; }
		public string Comment { get; set; }
		public bool Secret { get; set; }
	}

	public class ChannelInfo
	{
		public string Name { get; set; }
		public string TypeName { get; set; }
		public string VirtAddress { get; set; }
		public string RealAddress { get; set; }
		public int Timeout { get; set; }
		public List<ChannelProperty> Properties { get; set; } = new List<ChannelProperty>();
		public bool Online { get; set; }
		public Exception LastError { get; set; }

		/// <summary>
		/// Сведения о канале из его описания, со значениями, переданными хосту поверх значений по умолчанию.
		/// </summary>
		public static ChannelInfo Create(ChannelDescriptionAttribute description, NameValueCollection values)
		{
			var info = new ChannelInfo
			{
				Name = description.Name,
				TypeName = description.TypeName,
				VirtAddress = values["VirtAddress"] ?? description.Name,
				RealAddress = values["RealAddress"] ?? description.RealAddress,
				Timeout = Parser.ParseInt(values["Timeout"], description.Timeout),
				// A backslash that starts no JSON escape (as in "server\instance") stands for itself.
				Properties = JsonConvert.DeserializeObject<List<ChannelProperty>>(Regex.Replace(description.Properties, @"\\(?![""'\\/bfnrtu])", @"\\")),
			};
			foreach (var p in info.Properties)
				if (values[p.Name] != null) p.Value = values[p.Name];
			return info;
		}
	}

	public class SettingsException : Exception
	{
		public SettingsException(string message, string propertyName) : base(message)
		{
			PropertyName = propertyName;
		}

		public string PropertyName { get; }

		public override string Message => $"{base.Message} ({PropertyName})";
	}

	public class ChannelSettingsException : SettingsException
	{
		public ChannelSettingsException(string message, string propertyName) : base(message, propertyName) { }
	}

	/// <summary>
	/// Доступ к значениям свойств канала с общим префиксом.
	/// </summary>
	public abstract class ChannelSettingsBase
	{
		private readonly List<ChannelProperty> properties;

		protected ChannelSettingsBase(string prefix, IEnumerable<ChannelProperty> properties)
		{
			this.properties = properties.ToList();
		}

		protected string PropertyValue(string name) => properties.LastOrDefault(p => p.Name == name)?.Value;
	}

	/// <summary>
	/// Настройки работы канала в хосте.
	/// </summary>
	public class ChannelSettings
	{
		public string LogLevel { get; set; } = "INFO";
		public bool LogTimeMessage { get; set; }
	}

	/// <summary>
	/// Настройки обработки очереди сообщений.
	/// </summary>
	public class MessageSettings
	{
		public int ScanPortion { get; set; } = 100;
		public int ScanThreads { get; set; } = 1;
	}

	/// <summary>
	/// Место канала в хосте: его сведения и настройки.
	/// </summary>
	public class ChannelHostBase
	{
		public ChannelHostBase(ChannelInfo info, NameValueCollection values)
		{
			Info = info;
			Settings = new ChannelSettings { LogLevel = values["LogLevel"] ?? "INFO", LogTimeMessage = Parser.ParseBool(values["LogTimeMessage"], false) };
			MessageSettings = new MessageSettings { ScanPortion = Parser.ParseInt(values["ScanPortion"], 100), ScanThreads = Parser.ParseInt(values["ScanThreads"], 1) };
		}

		public ChannelInfo Info { get; }
		public ChannelSettings Settings { get; }
		public MessageSettings MessageSettings { get; }

		/// <summary>
		/// Создает канал, описанный в сборке атрибутом ChannelDescription, с переданными хосту значениями.
		/// </summary>
		public static IChannelRuntime CreateRuntime(Assembly assembly, NameValueCollection values, IMessageService service)
		{
			var description = assembly.GetTypes().Select(t => t.GetCustomAttribute<ChannelDescriptionAttribute>()).FirstOrDefault(a => a != null)
				?? throw new ConfigException($"В сборке {assembly.GetName().Name} нет описания канала.");
			var info = ChannelInfo.Create(description, values);
			var type = Type.GetType(info.TypeName, true);
			return (IChannelRuntime)Activator.CreateInstance(type, service, new ChannelHostBase(info, values));
		}
	}

	/// <summary>
	/// Вызовы хоста к каналу.
	/// </summary>
	public interface IChannelRuntime : IDisposable
	{
		ChannelInfo GetInfo();
		void Open();
		void Run();
		void Stop();
		void Close();
		void Ping();
		void CheckState();
		void Repair();
		bool TryConnect(out Exception error);
		Message ReceiveMessage(Message msg, ReliableToken reliable);
		void SaveMessage(Message msg, ReliableToken reliable = null);
		Message GetMessage(int link, ReliableToken reliable = null);
		Message FindMessage(int link, ReliableToken reliable = null);
		MessageContent GetMessageContent(int link, ReliableToken reliable = null);
		void SaveMessageContent(MessageContent content, ReliableToken reliable = null);
		List<Message> GetMessages(string status, string direction, int portion, ReliableToken reliable, out int count);
	}

	/// <summary>
	/// Основа канала: хранение сообщений, признаки отмены, журнал и вызовы хоста.
	/// </summary>
	public abstract class ChannelRuntimeBase : IChannelRuntime, ILogger
	{
		private readonly ChannelHostBase host;
		private readonly List<ReliableToken> tokens = new List<ReliableToken>();
		private readonly MessageStore store;

		protected ChannelRuntimeBase(IMessageService service, ChannelHostBase host)
		{
			this.host = host;
			MessageService = service;
			Database = new Database(PropertyValue("MSGBOX.CONNECTION"), PropertyValue("MSGBOX.SCHEMA"));
			MessageDataAdapter = new MessageDataAdapter(Database);
			store = new MessageStore(Database);
		}

		public IMessageService MessageService { get; }
		public ChannelInfo Info => host.Info;
		public ChannelSettings ChannelSettings => host.Settings;
		public MessageSettings MessageSettings => host.MessageSettings;
		public string VirtAddress => Info.VirtAddress;
		public Database Database { get; }
		public MessageDataAdapter MessageDataAdapter { get; }
		public bool IsOpened { get; protected set; }
		protected IChannelRuntime THIS => this;

		private string PropertyValue(string name) => Info.Properties.LastOrDefault(p => p.Name == name)?.Value;

		public ChannelInfo GetInfo() => Info;

		public ReliableToken GetReliableToken(CancelToken.CancelEvent events)
		{
			var token = new ReliableToken(events);
			lock (tokens) tokens.Add(token);
			return token;
		}

		private void CancelTokens(CancelToken.CancelEvent events)
		{
			lock (tokens)
			{
				foreach (var token in tokens.Where(t => (t.Events & events) != 0).ToList())
				{
					try { token.Cancel(); } catch (ObjectDisposedException) { }
					tokens.Remove(token);
				}
			}
		}

		public virtual void Open()
		{
			if (!"POSTGRESQL".Equals(PropertyValue("MSGBOX.PROVIDER"), StringComparison.OrdinalIgnoreCase))
				throw new ConfigException("Стенд хоста хранит сообщения только в PostgreSQL (MSGBOX.PROVIDER=POSTGRESQL).");
			Log.Write("INFO", VirtAddress, "Канал открыт.");
		}

		public virtual void Run()
		{
			Log.Write("INFO", VirtAddress, "Канал запущен.");
		}

		void IChannelRuntime.Stop()
		{
			OnStopping();
			CancelTokens(CancelToken.CancelEvent.QueueScanCancel);
		}

		void IChannelRuntime.Close()
		{
			OnClosing();
			CancelTokens(CancelToken.CancelEvent.QueueScanCancel | CancelToken.CancelEvent.PingCancel);
			IsOpened = false;
		}

		protected virtual void OnStopping() => Log.Write("INFO", VirtAddress, "Остановка канала.");
		protected virtual void OnClosing() => Log.Write("INFO", VirtAddress, "Закрытие канала.");

		public virtual bool TryConnect(out Exception error)
		{
			error = null;
			try
			{
				store.Ping();
				return true;
			}
			catch (Exception ex)
			{
				error = new ConnectionException("Нет соединения с базой сообщений.", ex);
				return false;
			}
		}

		public virtual void Ping() { }
		public virtual void CheckState() { }
		public virtual void Repair() { }

		Message IChannelRuntime.ReceiveMessage(Message msg, ReliableToken reliable)
		{
			msg.SetStatus("RECEIVING");
			SaveMessage(msg, reliable);
			return ReceiveMessage(msg, reliable);
		}

		protected abstract Message ReceiveMessage(Message msg, ReliableToken reliable);

		public void SaveMessage(Message msg, ReliableToken reliable = null) => store.SaveMessage(msg);
		public Message GetMessage(int link, ReliableToken reliable = null) => store.FindMessage(link) ?? throw new MessageException($"Сообщение {link} не найдено.");
		public Message FindMessage(int link, ReliableToken reliable = null) => store.FindMessage(link);
		public List<Message> GetMessages(string status, string direction, int portion, ReliableToken reliable, out int count) => store.GetMessages(VirtAddress, status, direction, portion, out count);
		public MessageContent GetMessageContent(int link, ReliableToken reliable = null) => store.GetMessageContent(link);
		public void SaveMessageContent(MessageContent content, ReliableToken reliable = null) => store.SaveMessageContent(content);
		public void DeleteMessageContent(int link, ReliableToken reliable = null) => store.DeleteMessageContent(link);

		/// <summary>
		/// Передает сообщение канала его получателю: сообщение помечается доставленным и ждет, пока
		/// получатель заберет его по ссылке. Ответных сообщений получатель через хост не присылает.
		/// </summary>
		public int? SendMessage(int link, ReliableToken reliable = null)
		{
			var msg = GetMessage(link, reliable);
			msg.SetStatus("DELIVERED");
			SaveMessage(msg, reliable);
			return null;
		}

		public void SetError(Exception error)
		{
			Info.LastError = error;
			LogError(error);
		}

		public void LogTrace(string message)
		{
			if ("TRACE".Equals(ChannelSettings.LogLevel)) Log.Write("TRACE", VirtAddress, message);
		}

		public void LogError(Exception error) => Log.Write("ERROR", VirtAddress, error.ToString());

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing) CancelTokens(CancelToken.CancelEvent.QueueScanCancel | CancelToken.CancelEvent.PingCancel);
		}
	}

	/// <summary>
	/// Основа канала, работающего в веб-приложении хоста.
	/// </summary>
	public abstract class WebappRutimeBase : ChannelRuntimeBase
	{
		protected WebappRutimeBase(IMessageService service, ChannelHostBase host) : base(service, host) { }
	}

	/// <summary>
	/// Основа обработчика сообщений канала.
	/// </summary>
	public abstract class MessageReceiverBase<T> where T : ChannelRuntimeBase
	{
		protected MessageReceiverBase(T channel)
		{
			Channel = channel;
		}

		public T Channel { get; }

		public abstract Message ReceiveMessage(Message msg, ReliableToken reliable);

		/// <summary>
		/// Заполняет новое ответное сообщение канала: исходящее, от канала, завершенное.
		/// </summary>
		protected void PrepareResponseMessage(Message respMsg, ReliableToken reliable)
		{
			respMsg.Direction = "OUT";
			respMsg.Channel = Channel.VirtAddress;
			respMsg.From = Channel.VirtAddress;
			respMsg.Date = DateTime.Now;
			respMsg.SetStatus("COMPLETED");
		}

		protected void CorrelateMessages(Message msg, Message respMsg)
		{
			respMsg.CorrLINK = msg.LINK;
			respMsg.CorrGUID = msg.GUID;
		}

		protected void LogTrace(string message) => Channel.LogTrace(message);
		protected void LogError(Exception error) => Channel.LogError(error);
	}
}
