/*
 * Runs a consumer channel for SMEV3 (SMEV is the Russian government's interagency electronic
 * exchange). The attribute on the description class declares every configurable channel property,
 * with its type, default and format. Those values reach ServiceChannel through Info.Properties,
 * and ServiceChannelSettings parses them. Open must run before Run, TryConnect, CheckState or
 * ReceiveMessage. It validates settings, then builds the SMEV3 adapter, message templates and
 * message processor that those methods rely on. Run connects the database and adapter in parallel
 * and starts queue polling with a shared cancel token. OnStopping and OnClosing cancel that token,
 * and a later Run replaces it.
 */
using System;
using System.Linq;
using System.IO;

using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Data;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;

using Allabex.Smev3Consumer.Addin.Commands;
using Allabex.Smev3Consumer.Addin.Adapters;


namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Параметры канала передачи данных.
	/// </summary>
	[ChannelDescription("SMEV3CONS", "Allabex.Smev3Consumer.Addin.ServiceChannel, Smev3Consumer.Addin", RealAddress="http://smev3-n0.test.gosuslugi.ru:7500/smev/v1.2/ws", Timeout=30, IconName="favicon.png", AllowMultipleInstances=true, IsolatedDomain=true, Comment="Канал потребитель СМЭВ3",
		Properties="[{ Name: 'SMEV3CONS.CERT_NUMBER', " +
				"Type: 'String', " +
				"Format: '{xxxx xxxx xxxx xxxx xxxx}[; {xxxx xxxx xxxx xxxx xxxx}]', " +
				"Comment: 'Серийный номер сертификата в хранилище My/LocalMachine (возможно указания нескольких значений разделяемые точкой запятой ; )' }, " +
			"{ Name: 'SMEV3CONS.USE_WEBPROXY', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Использовать прокси сервер' }, " +
			"{ Name: 'SMEV3CONS.Expect100Continue', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, " +
			"{ Name: 'SMEV3CONS.SMEV.TEMPLATES', " +
				"Type: 'String', " +
				"Value: 'Templates', " +
				"Comment: 'Путь к шаблонам сообщений' }, " +
			"{ Name: 'SMEV3CONS.SMEV.SOAP_ACTIONS', " +
				"Type: 'String', " +
				"Value: 'urn:SendRequest;urn:GetResponse;urn:Ack', " +
				"DefaultValue: 'urn:SendRequest;urn:GetResponse;urn:Ack', " +
				"Format: 'urn:SendRequest;urn:GetResponse;urn:Ack', " +
				"Comment: 'SOAPAction сообщений (для заголовков, указывается через ;)' }, " +
			"{ Name: 'SMEV3CONS.SMEV.VERSION', " +
				"Type: 'Enum', " +
				"Value: '1.2', " +
				"Format: '[1.1 | 1.2 | 1.3]', " +
				"Comment: 'Версия СМЭВ3' }, " +
			"{ Name: 'SMEV3CONS.SMEV.RECEIVE_ALL.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Принимать все сообщения из очереди, независимо от принадлежности к каналу' }, " +
			"{ Name: 'SMEV3CONS.SOAP.NAMESPACE', " +
				"Type: 'String', " +
				"Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', " +
				"Value: 'http://schemas.xmlsoap.org/soap/envelope/', " +
				"Comment: 'Namespace версии SOAP протокола' }, " +
			"{ Name: 'SMEV3CONS.SCAN.INTERVAL', " +
				"Type: 'Time', " +
				"Value: '00:00:10', " +
				"Format: '{д.чч:мм:сс}', " +
				"Comment: 'Интервал опроса очереди входящих сообщений' }, " +
			"{ Name: 'SMEV3CONS.SCAN.THREADS', " +
				"Type: 'Int', " +
				"Value: '1', " +
				"Comment: 'Число потоков обработки очереди входящих сообщений' }, " +
			"{ Name: 'SMEV3CONS.SCAN.THREADS.SELECTOR', " +
				"Type: 'String', " +
				"Value: 'ALL', " +
				"DefaultValue: 'ALL', " +
				"Format: 'ALL;Ns1|Tag1;Ns2|Tag2', " +
				"Comment: 'Распределение типов запросов по потокам для обработки очереди входящих сообщений (ALL - без фильтра, Ns|Tag - пара ОБЯЗАТЕЛЬНО; количество потоков используется для каждого параметра)' }, " +
			"{ Name: 'SMEV3CONS.FTP.URL', " +
				"Type: 'Uri', " +
				"Value: 'ftp://localhost/', " +
				"Comment: 'Адрес Ftp сервера' }, " +
			"{ Name: 'SMEV3CONS.FTP.LOGIN', " +
				"Type: 'String', " +
				"Comment: 'Логин для входа на Ftp сервер' }, " +
			"{ Name: 'SMEV3CONS.FTP.PASSWORD', " +
				"Type: 'String', " +
				"Comment: 'Пароль для входа на Ftp сервер', " +
				"Secret: true }, " +
			"{ Name: 'SMEV3CONS.FTP.TIMEOUT', " +
				"Type: 'Time', " +
				"Value: '00:00:30', " +
				"Format: '{д.чч:мм:сс}', " +
				"Comment: 'Timeout операций' }, " +
			"{ Name: 'SMEV3CONS.HTTPS3.URL', " +
				"Type: 'String', " +
				"Value: '', " +
				"Comment: 'Адрес S3 хранилища' }, " +
			"{ Name: 'SMEV3CONS.HTTPS3.LOGIN', " +
				"Type: 'String', " +
				"Comment: 'Логин для входа на S3' }, " +
			"{ Name: 'SMEV3CONS.HTTPS3.PASSWORD', " +
				"Type: 'String', " +
				"Comment: 'Пароль для входа на S3', " +
				"Secret: true }, " +
			"{ Name: 'SMEV3CONS.HTTP.TIMEOUT', " +
				"Type: 'Time', " +
				"Value: '00:00:30', " +
				"Format: '{д.чч:мм:сс}', " +
				"Comment: 'Timeout операций при обработке HTTP-ссылок' }, " +
			"{ Name: 'SMEV3CONS.HTTP.TRUST_ALL', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Доверять всем сертификатам при соединении по HTTP-ссылкам' }, " +
			"{ Name: 'SMEV3CONS.CRYPTO_SERVICE.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Использовать сервис для подписи сообщений' }, " +
			"{ Name: 'SMEV3CONS.CRYPTO_SERVICE.URL', " +
				"Type: 'Uri', " +
				"Format: 'net.tcp://{host:port}', " +
				"Comment: 'Url адрес крипто-сервиса' }," +
			//-------------- UNP
			// pseudo-SMEV-3 UNP-support
			"{ Name: 'SMEV3CONS.UNP.READY', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Включить взаимодействие с UNP-сервисом (псевдо-SMEV3)' }, " +
			"{ Name: 'SMEV3CONS.UNP.TIMEOUT', " +
				"Type: 'Time', " +
				"Value: '01:00:00', " +
				"Format: '{д.чч:мм:сс}', " +
				"Comment: 'Таймаут забраковки для повторного запроса, по неотвеченным запросам GetResponseRequest' }, " +
			"{ Name: 'SMEV3CONS.NODE_ID', " +
				"Type: 'String', " +
				"Comment: 'Идентификатор нода' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.STORAGE_TYPE', " +
				"Type: 'Enum', " +
				"Value: 'Database', " +
				"DefaultValue: 'Database', " +
				"Format: '[Database | FileSystem | UploadService]', " +
				"Comment: 'Тип хранилища контента сообщений' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.STORAGE_TYPE.IGNORE_MASK', " +
				"Type: 'String', " +
				"Value: '', " +
				"Format: '', " +
				"Comment: 'Маска файлов для хранения в Database, в случае если выбран иной тип хранилища контента сообщений (в виде регистрозависимых регулярных выражений разделенных символом ;)' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.STORAGE_DIR', " +
				"Type: 'String', " +
				"Value: 'App_Data', " +
				"Comment: 'Директория хранения файлов' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.STORAGE_URL', " +
				"Type: 'String', " +
				"Value: 'http://localhost/UploadService', " +
				"Comment: 'Адрес сервиса ОД (первичных документов)' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.STORAGE_URL.CREDENTIALS', " +
				"Type: 'String', " +
				"Value: '', " +
				"Format: 'login:pass', " +
				"Comment: 'Учетные данные к сервису ОД (первичных документов)' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.UNPACK.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Распаковывать архивированный контент' }, " +
			"{ Name: 'SMEV3CONS.CONTENT.SAVE_PACK.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Сохранять архивированный контент после распаковки' }, " +
			"{ Name: 'SMEV3CONS.HEADERS', " +
				"Type: 'String', " +
				"Comment: 'Заголовки запроса (набор параметров=значений разбитый последовательно символом \"\\\")' }, " +
			"{ Name: 'SMEV3CONS.SCAN.MAX_MESSAGES', " +
				"Type: 'Int', " +
				"Value: '0', " +
				"DefaultValue: '0', " +
				"Comment: 'Максимальное количество (квота) входящих сообщений в очереди' }, " +
			"{ Name: 'SMEV3CONS.WSDL', " +
				"Type: 'String', " +
				"Value: '', " +
				"Comment: 'Адреса размещения электронного сервиса WSDL' }, " +
			"{ Name: 'SMEV3CONS.SMEV.QUEUE_STATUS.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Включить прием и отображение очереди' }, " +
			"{ Name: 'SMEV3CONS.SAVE.NAMESPACE', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Format: 'Yes|No', " +
				"Comment: 'Хранить ВС у сообщений' } , " +
			"{ Name: 'MSGBOX.ENABLED', " +
				"Type: 'Bool', " +
				"Value: 'No', " +
				"DefaultValue: 'No', " +
				"Comment: 'Использовать внешнюю БД сообщений' }, " +
			"{ Name: 'MSGBOX.TIMEOUT', " +
				"Type: 'Time', " +
				"Value: '00:00:00', " +
				"DefaultValue: '00:00:00', " +
				"Format: '{чч:мм:сс}', " +
				"Comment: 'Таймаут выполнения' }, " +
			"{ Name: 'MSGBOX.SCHEMA', " +
				"Type: 'String', " +
				"Value: 'dbo', " +
				"DefaultValue: 'dbo', " +
				"Comment: 'Имя схемы БД' }, " +
			"{ Name: 'MSGBOX.PROVIDER', " +
				"Type: 'Enum', " +
				"Value: 'MSSQL', " +
				"Format: '[MSSQL | ORACLE | MYSQL | SQLITE | POSTGRESQL]', " +
				"Comment: 'Тип БД' }, " +
			"{ Name: 'MSGBOX.CONNECTION', " +
				"Type: 'String', " +
				"Value: 'Data Source=server\\instance; Initial Catalog=database; User ID=user; Password=password', " +
				"Comment: 'Строка подключения к БД' }" +
			"]")]
	public sealed class ServiceChannelDescription
	{
		/// <summary>
		/// Инициализирует новый экземпляр.
		/// </summary>
		public ServiceChannelDescription()
		{
		}
	}

	/// <summary>
	/// Канал потребитель Smev3Consumer.
	/// </summary>
	public sealed class ServiceChannel
		: WebappRutimeBase
	{
		/// <summary>
		/// Settings are parsed once, here, from Info.Properties, so changing a property takes
		/// effect only with a new channel instance. The cancel token created here covers both the
		/// queue-scan and ping cancel events.
		/// </summary>
		public ServiceChannel(IMessageService service, ChannelHostBase channel)
			: base(service, channel)
		{
			this.settingsValidator = new SettingsValidator(this.MessageService, this.Info);
			this.Settings = new ServiceChannelSettings(this.Info.Properties);
			// The same two events are used when Run recreates the token, so stop and close cancel
			// both polling and ping.
			this.cancelToken = this.GetReliableToken(CancelToken.CancelEvent.QueueScanCancel | CancelToken.CancelEvent.PingCancel);
		}

		public ServiceChannelSettings Settings { get; private set; }

		/// <summary>
		/// Everything built here is per-open state. Calling Run or ReceiveMessage before Open would
		/// find smev3Adapter and messageProcessor still null.
		/// </summary>
		public override void Open()
		{
			// Validation comes before base.Open, so invalid settings abort the open before the
			// base class does any work.
			this.settingsValidator.ValidateSettings();
			base.Open();

			// The comparison is ordinal and case-sensitive, so a log level of "trace" leaves
			// tracing off.
			IsTrace = "TRACE".Equals(this.ChannelSettings.LogLevel);

			this.smev3Adapter = new Adapters.Smev3Adapter();
			// The adapter must be configured before the processor receives it, because the
			// processor uses its URL, timeout and SOAP actions.
			SetAdapterParameters(this.smev3Adapter);

			// The templates directory is relative to the application base directory, for example
			// BaseDirectory plus "Templates" by default. If Settings.TemplatesDir is already
			// rooted, Path.Combine returns it unchanged.
			string templatesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.TemplatesDir);
			Templates templates = new Templates(templatesDir, Settings.Smev3Version, Settings.SoapNamespace);
			this.messageProcessor= new MessageProcessor(this.MessageService, this, this.smev3Adapter, templates);
			this.IsOpened = true;
		}
		/// <summary>
		/// Connection problems are raised as the exception from TryConnect, so Run fails before any
		/// polling starts.
		/// </summary>
		public override void Run()
		{
			if(!TryConnect(out Exception connectError))
				throw connectError;

			base.Run();

			// After a stop or close, the old token stays cancelled and polling would end at once.
			// It is disposed and replaced so the restarted scan gets a live token.
			if(this.cancelToken.IsCancellationRequested) 
			{
				// Если инициации запущена после stop или close
				// То установить заново cancelToken
				this.cancelToken.Dispose();
				this.cancelToken = this.GetReliableToken(CancelToken.CancelEvent.QueueScanCancel | CancelToken.CancelEvent.PingCancel);
			}

			// Polling uses the configured scan interval, 10 seconds by default, and keeps running
			// until the current cancel token is cancelled.
			this.messageProcessor.StartRequestSmevMessages(this.Settings.ScanInterval, this.cancelToken);
		}

		/// <summary>
		/// Cancelling after the base stopping logic halts queue scanning and ping work that listen
		/// to this token.
		/// </summary>
		protected override void OnStopping()
		{
			base.OnStopping();

			this.cancelToken.Cancel();
		}
		/// <summary>
		/// Closing cancels the token in the same way. Run recreates it if the channel is started
		/// again.
		/// </summary>
		protected override void OnClosing()
		{
			base.OnClosing();

			this.cancelToken.Cancel();
		}
		// Попытка соединения, без выброса исключения
		public override bool TryConnect(out Exception error)
		{
			// Error stays null on success. On failure it holds whatever exception escaped the
			// parallel run.
			error = null;

			// The database check throws on failure so that the parallel run below can report it as
			// an exception.
			Action processDatabase = () => 
			{ 
				if(!base.TryConnect(out Exception internalError))
					throw internalError;
			};

			// This lambda checks the adapter against the configured WSDL address. It needs
			// smev3Adapter, so it only works after Open.
			Action processAddapter = () =>
			{
				if(!this.smev3Adapter.TryConnect(this.Settings.Wsdl, out Exception internalError))
					throw internalError;
			};

			try
			{
				// Both checks run at the same time through PLINQ. If either throws, ForAll raises
				// an AggregateException that wraps the failures, and that wrapper is what error
				// receives.
				new Action[] { processDatabase, processAddapter }.AsParallel().ForAll(action => action());

				// The Online flag reflects the last connection attempt: true only when both the
				// database and the adapter succeeded.
				this.Info.Online = true;

				return true;
			}
			catch(Exception error_temp)
			{
				// The caller decides whether to throw. Run and Ping rethrow this exception, and
				// other callers can just read the return value.
				error = error_temp;
				this.Info.Online = false;
				return false;
			}
		}
		/// <summary>
		/// Validates the database schema first, then fetches the service WSDL. Either step throws
		/// on failure, and the WSDL text is logged only when trace is on.
		/// </summary>
		public override void CheckState()
		{
			Database.ValidateSchema();
			string wsdl = this.smev3Adapter.GetServiceWsdl(this.Settings.Wsdl);
			if(IsTrace) 
				LogTrace(wsdl);
		}
		/// <summary>
		/// Repair only creates or updates the database schema. It does not touch the SMEV adapter.
		/// </summary>
		public override void Repair()
		{
			this.Database.CreateOrUpdateSchema();
		}
		/// <summary>
		/// Ping retries the full connection each time. This lets a channel that failed earlier
		/// become online again without a restart.
		/// </summary>
		public override void Ping()
		{
			try
			{
				// Хрупкая инициализация при пинге выполняется без заморочек проверки онлайна на остальных операциях
				if(!TryConnect(out Exception error))
					throw error;
				
				this.Info.Online = true;
			}
			catch
			{
				// Online is reset before the original exception is rethrown with its stack, so
				// monitoring sees the failure either way.
				this.Info.Online = false;
				throw;
			}
		}
		/// <summary>
		/// Messages of type "COMMAND" are executed locally by name. Every other message is sent to
		/// SMEV through the message processor.
		/// </summary>
		protected override Message ReceiveMessage(Message msg, ReliableToken reliable)
		{
			if(msg.Type=="COMMAND")
			{
				// The command returns an optional message id. Null or 0 means there is no
				// follow-up message to return.
				int? query = null;
				try
				{
					switch(msg.Name)
					{
						case "UploadFileToFtp":
							using(UploadFileToFtpCommand command=new UploadFileToFtpCommand(this.MessageService, this))
							{
								// The command is disposed as soon as it finishes, even when
								// Execute throws.
								query=command.Execute(THIS, msg.LINK, reliable);
							}
							break;

						default:
							// An unknown command name goes to the same error path as a failed
							// command, so the message is saved with an ERROR status.
							throw new InvalidOperationException(string.Format("Неизвестное сообщение-команда: \"{0}\"", msg.Name));
					}
				}
				catch(Exception error)
				{
					// The full exception text is stored on the message and saved before
					// rethrowing, so the failure is recorded even if the caller discards the
					// exception.
					msg.SetStatus("ERROR", error.ToString());
					THIS.SaveMessage(msg, reliable);
					throw;
				}
				if(!query.HasValue || query.Value==0)
					return null;
				else
					return THIS.GetMessage(query.Value);
			}

			// A null result means nothing was produced for this message, and it also keeps polling
			// from being started below.
			Message result = messageProcessor.SendMessageToSmev(msg, reliable);

			// Polling can be stopped while the channel still sends. This restarts it after a send
			// that produced a result, using the current token.
			if(!this.messageProcessor.IsStarted && result != null)
				this.messageProcessor.StartRequestSmevMessages(this.Settings.ScanInterval, this.cancelToken);

			return result;
		}
		/// <summary>
		/// Reloads the stored copy by LINK and copies its state into the caller's instance, so
		/// existing references see the saved values. The temporary copy is then disposed.
		/// </summary>
		public void RereadMessage(Message msg, ReliableToken reliable)
		{
			Message newMsg = THIS.GetMessage(msg.LINK, reliable);
			newMsg.CloneTo(msg);
			newMsg.Dispose();
		}

		/// <summary>
		/// Copies channel settings onto the adapter. The proxy is set only when enabled, and the
		/// URL and timeout come from the channel description.
		/// </summary>
		private void SetAdapterParameters(Smev3Adapter adapter)
		{
			if(this.Settings.UseWebProxy)
			{
				adapter.WebProxy = this.MessageService.GetInfo().WebProxySettings.CreateWebProxy();
			}
			adapter.Url = new Uri(this.Info.RealAddress);
			adapter.Timeout = this.Info.Timeout;
			adapter.Expect100Continue = this.Settings.Expect100Continue;
			// SOAP actions are taken by position, with a per-position fallback. The default
			// "urn:SendRequest;urn:GetResponse;urn:Ack" maps to send, get and ack in order. With
			// only two entries configured, AckAction falls back to "urn:Ack".
			adapter.SendAction = this.Settings.SoapActions != null && this.Settings.SoapActions.Length > 0 ? this.Settings.SoapActions[0] : "urn:SendRequest";
			adapter.GetAction = this.Settings.SoapActions != null && this.Settings.SoapActions.Length > 1 ? this.Settings.SoapActions[1] : "urn:GetResponse";
			adapter.AckAction = this.Settings.SoapActions != null && this.Settings.SoapActions.Length > 2 ? this.Settings.SoapActions[2] : "urn:Ack";
		}
		private void UploadFileToFtp(Message msg, ReliableToken reliable)
		{
			// Проверка доступности канала
			MessageValidator.CheckReceiveMessage(this.Info, msg);

			msg.SetStatus("RECEIVING");
			THIS.SaveMessage(msg, reliable);
		}
		/// <summary>
		/// Exposes the processor's web adapter, so it is only available after Open.
		/// </summary>
		public WebAdapter GetWebAdapter()
		{
			return this.messageProcessor.webAdapter;
		}
		/// <summary>
		/// Signing is delegated to the message processor, with null passed as the third argument.
		/// </summary>
		public byte[] SignData(byte[] data, bool isAttachHash)
        {
			 return this.messageProcessor.SignData(data, isAttachHash, null);
        }
		public byte[] GetHash(byte[] data)
		{
			return this.messageProcessor.GetHash(data);
		}
		/// <summary>
		/// Disposal runs once. The flag is checked outside the lock to skip locking on repeat
		/// calls, then rechecked inside it so that concurrent callers cannot both dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposed)
				return;

			lock(this)
			{
				if(disposed)
					return;

				base.Dispose(disposing);
				if(disposing)
				{
					// Shared file connections are closed only on explicit disposal, not from a
					// finalizer path.
					FileAdapter.CloseShareConnections();

					// The null-conditional is needed because messageProcessor exists only if Open
					// ran.
					this.messageProcessor?.Dispose();
					this.cancelToken.Dispose();
				}

				this.disposed=true;
			}
		}

		/// <summary>
		/// Built in the constructor, and run at the start of every Open.
		/// </summary>
		private SettingsValidator settingsValidator;
		/// <summary>
		/// Created in Open. Handles sending, polling, signing and hashing for the channel.
		/// </summary>
		private MessageProcessor messageProcessor;
		private Adapters.Smev3Adapter smev3Adapter;
		/// <summary>
		/// Replaced by Run after a stop or close, so other code must read this field rather than
		/// keep an old reference.
		/// </summary>
		private ReliableToken cancelToken;
		/// <summary>
		/// Set on each Open from the channel log level, and read by CheckState to decide whether to
		/// log the WSDL.
		/// </summary>
		public bool IsTrace;

		/// <summary>
		/// Guards Dispose against running twice. It is read both before and inside the lock.
		/// </summary>
		private bool disposed = false;
	}
}
