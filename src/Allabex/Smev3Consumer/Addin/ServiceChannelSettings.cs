/*
 * Exposes a channel's configuration as typed, read-only properties. Each getter builds its key as
 * TAG_PREFIX plus a suffix, fetches the raw value through the base class's PropertyValue, and
 * hands it to a Parser method together with a fallback written in the getter. Nothing is cached:
 * every read repeats the lookup and the parse. DEFAULT_PROPERTIES separately describes the
 * expected keys with their types, formats and descriptor values, and those values do not always
 * equal the getters' fallbacks.
 */
using System;
using System.Collections.Generic;

using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// The prefix given to the base is the same one every getter prepends, so the key suffixes
	/// below are written without it.
	/// </summary>
	public sealed class ServiceChannelSettings : ChannelSettingsBase
	{
		public const String TAG_PREFIX = "SMEV3CONS.";
		/// <summary>
		/// A descriptor list written as comma-separated object literals with single-quoted values
		/// and no enclosing brackets. Every Name starts with the literal text of TAG_PREFIX, so
		/// renaming the prefix means editing each Name here as well. The two password keys carry
		/// Secret: true.
		/// </summary>
		public const String DEFAULT_PROPERTIES = "{ Name: 'SMEV3CONS.CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx}[; {xxxx xxxx xxxx xxxx xxxx}]', Comment: 'Серийный номер сертификата в хранилище My/LocalMachine (возможно указания нескольких значений разделяемые точкой запятой ; )' }, { Name: 'SMEV3CONS.USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать прокси сервер' }, { Name: 'SMEV3CONS.Expect100Continue', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, { Name: 'SMEV3CONS.SMEV.TEMPLATES', Type: 'String', Value: 'Templates', Comment: 'Путь к шаблонам сообщений' }, { Name: 'SMEV3CONS.SMEV.SOAP_ACTIONS', Type: 'String', Value: 'urn:SendRequest;urn:GetResponse;urn:Ack', DefaultValue: 'urn:SendRequest;urn:GetResponse;urn:Ack', Format: 'urn:SendRequest;urn:GetResponse;urn:Ack', Comment: 'SOAPAction сообщений (для заголовков, указывается через ;)' }, { Name: 'SMEV3CONS.SMEV.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2 | 1.3]', Comment: 'Версия СМЭВ3' }, { Name: 'SMEV3CONS.SMEV.RECEIVE_ALL.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Принимать все сообщения из очереди, независимо от принадлежности к каналу' }, { Name: 'SMEV3CONS.SOAP.NAMESPACE', Type: 'String', Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', Value: 'http://schemas.xmlsoap.org/soap/envelope/', Comment: 'Namespace версии SOAP протокола' }, { Name: 'SMEV3CONS.SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{д.чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }, { Name: 'SMEV3CONS.SCAN.THREADS', Type: 'Int', Value: '1', Comment: 'Число потоков обработки очереди входящих сообщений' }, { Name: 'SMEV3CONS.SCAN.THREADS.SELECTOR', Type: 'String', Value: 'ALL', DefaultValue: 'ALL', Format: 'ALL;Ns1|Tag1;Ns2|Tag2', Comment: 'Распределение типов запросов по потокам для обработки очереди входящих сообщений (ALL - без фильтра, Ns|Tag - пара ОБЯЗАТЕЛЬНО; количество потоков используется для каждого параметра)' }, { Name: 'SMEV3CONS.FTP.URL', Type: 'Uri', Value: 'ftp://localhost/', Comment: 'Адрес Ftp сервера' }, { Name: 'SMEV3CONS.FTP.LOGIN', Type: 'String', Comment: 'Логин для входа на Ftp сервер' }, { Name: 'SMEV3CONS.FTP.PASSWORD', Type: 'String', Comment: 'Пароль для входа на Ftp сервер', Secret: true }, { Name: 'SMEV3CONS.FTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций' }, { Name: 'SMEV3CONS.HTTPS3.URL', Type: 'String', Value: '', Comment: 'Адрес S3 хранилища' }, { Name: 'SMEV3CONS.HTTPS3.LOGIN', Type: 'String', Comment: 'Логин для входа на S3' }, { Name: 'SMEV3CONS.HTTPS3.PASSWORD', Type: 'String', Comment: 'Пароль для входа на S3', Secret: true }, { Name: 'SMEV3CONS.HTTP.TIMEOUT', Type: 'Time', Value: '00:00:30', Format: '{д.чч:мм:сс}', Comment: 'Timeout операций при обработке HTTP-ссылок' }, { Name: 'SMEV3CONS.HTTP.TRUST_ALL', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Доверять всем сертификатам при соединении по HTTP-ссылкам' }, { Name: 'SMEV3CONS.CRYPTO_SERVICE.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать сервис для подписи сообщений' }, { Name: 'SMEV3CONS.CRYPTO_SERVICE.URL', Type: 'Uri', Format: 'net.tcp://{host:port}', Comment: 'Url адрес крипто-сервиса' },{ Name: 'SMEV3CONS.UNP.READY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Включить взаимодействие с UNP-сервисом (псевдо-SMEV3)' }, { Name: 'SMEV3CONS.UNP.TIMEOUT', Type: 'Time', Value: '01:00:00', Format: '{д.чч:мм:сс}', Comment: 'Таймаут забраковки для повторного запроса, по неотвеченным запросам GetResponseRequest' }, { Name: 'SMEV3CONS.NODE_ID', Type: 'String', Comment: 'Идентификатор нода' }, { Name: 'SMEV3CONS.CONTENT.STORAGE_TYPE', Type: 'Enum', Value: 'Database', DefaultValue: 'Database', Format: '[Database | FileSystem | UploadService]', Comment: 'Тип хранилища контента сообщений' }, { Name: 'SMEV3CONS.CONTENT.STORAGE_TYPE.IGNORE_MASK', Type: 'String', Value: '', Format: '', Comment: 'Маска файлов для хранения в Database, в случае если выбран иной тип хранилища контента сообщений (в виде регистрозависимых регулярных выражений разделенных символом ;)' }, { Name: 'SMEV3CONS.CONTENT.STORAGE_DIR', Type: 'String', Value: 'App_Data', Comment: 'Директория хранения файлов' }, { Name: 'SMEV3CONS.CONTENT.STORAGE_URL', Type: 'String', Value: 'http://localhost/UploadService', Comment: 'Адрес сервиса ОД (первичных документов)' }, { Name: 'SMEV3CONS.CONTENT.STORAGE_URL.CREDENTIALS', Type: 'String', Value: '', Format: 'login:pass', Comment: 'Учетные данные к сервису ОД (первичных документов)' }, { Name: 'SMEV3CONS.CONTENT.UNPACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Распаковывать архивированный контент' }, { Name: 'SMEV3CONS.CONTENT.SAVE_PACK.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Сохранять архивированный контент после распаковки' }, { Name: 'SMEV3CONS.HEADERS', Type: 'String', Comment: 'Заголовки запроса (набор параметров=значений разбитый последовательно символом \"\\\")' }, { Name: 'SMEV3CONS.SCAN.MAX_MESSAGES', Type: 'Int', Value: '0', DefaultValue: '0', Comment: 'Максимальное количество (квота) входящих сообщений в очереди' }, { Name: 'SMEV3CONS.WSDL', Type: 'String', Value: '', Comment: 'Адреса размещения электронного сервиса WSDL' }, { Name: 'SMEV3CONS.SMEV.QUEUE_STATUS.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Включить прием и отображение очереди' }, { Name: 'SMEV3CONS.SAVE.NAMESPACE', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Хранить ВС у сообщений' } ";

		/// <summary>
		/// Passes TAG_PREFIX and the supplied properties to the base; the class declares no fields
		/// of its own.
		/// </summary>
		public ServiceChannelSettings(IEnumerable<ChannelProperty> properties)
			: base(TAG_PREFIX, properties) { }

		/// <summary>
		/// Returned unsplit even though its descriptor allows several serial numbers separated by
		/// ';', so any splitting is left to the caller.
		/// </summary>
		public String CertNumber { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CERT_NUMBER"), ""); } }

		public Boolean UseWebProxy { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_WEBPROXY"), false); } }
		/// <summary>
		/// The suffix keeps the mixed-case spelling Expect100Continue, matching its descriptor Name
		/// exactly, unlike the upper-case suffixes elsewhere.
		/// </summary>
		public Boolean Expect100Continue { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "Expect100Continue"), false); } }
		public String TemplatesDir { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.TEMPLATES"), "Templates"); } }
		/// <summary>
		/// Split on ';' with no trimming or removal of empty entries. The fallback yields three
		/// actions in the order SendRequest, GetResponse, Ack, and a value ending in ';' adds a
		/// trailing empty string.
		/// </summary>
		public String[] SoapActions { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.SOAP_ACTIONS"), "urn:SendRequest;urn:GetResponse;urn:Ack").Split(';'); } }
		/// <summary>
		/// Falls back to an empty string, not to the '1.2' Value listed in the descriptor.
		/// </summary>
		public String Smev3Version { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SMEV.VERSION"), ""); } }

		public Boolean ReceiveAllEnabled { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SMEV.RECEIVE_ALL.ENABLED"), false); } }


		public String SoapNamespace { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SOAP.NAMESPACE"), "http://schemas.xmlsoap.org/soap/envelope/"); } }

		/// <summary>
		/// The ten-second fallback matches the descriptor's 00:00:10; the parsed result is
		/// unwrapped with .Value.
		/// </summary>
		public TimeSpan ScanInterval { get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "SCAN.INTERVAL"), TimeSpan.FromSeconds(10)).Value; } }
		public Int32 ScanThreads { get { return Parser.ParseInt(PropertyValue(TAG_PREFIX + "SCAN.THREADS"), 1); } }
		/// <summary>
		/// Raw selector text in the descriptor's 'ALL;Ns|Tag;...' shape; it is not parsed into
		/// per-thread filters here. Per the descriptor, the ScanThreads count applies to each
		/// entry.
		/// </summary>
		public String ScanThreadsSelector { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SCAN.THREADS.SELECTOR"), "ALL"); } }

		/// <summary>
		/// USE_SHARE and the SHARE.* keys read below have no descriptor in DEFAULT_PROPERTIES.
		/// </summary>
		public Boolean UseShare { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "USE_SHARE"), false); } }

		/// <summary>
		/// Parsed with UriKind.Absolute; the fallback Uri object is constructed anew on every read.
		/// </summary>
		public Uri FtpUrl { get { return Parser.ParseUri(PropertyValue(TAG_PREFIX + "FTP.URL"), UriKind.Absolute, new Uri("ftp://localhost/")); } }
		public String FtpLogin { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.LOGIN"), ""); } }
		public String FtpPassword { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "FTP.PASSWORD"), ""); } }
		/// <summary>
		/// The fallback is TimeSpan.Zero, whereas the descriptor Value is thirty seconds;
		/// HttpTimeout below behaves the same way.
		/// </summary>
		public TimeSpan FtpTimeout { get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "FTP.TIMEOUT"), TimeSpan.Zero).Value; } }

		public String HttpS3Url { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.URL"), ""); } }
		public String HttpS3Login { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.LOGIN"), ""); } }
		/// <summary>
		/// Returned as plain text; the Secret flag appears only in the descriptor and changes
		/// nothing in these getters.
		/// </summary>
		public String HttpS3Password { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HTTPS3.PASSWORD"), ""); } }
		public TimeSpan HttpTimeout { get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "HTTP.TIMEOUT"), TimeSpan.Zero).Value; } }
		public Boolean HttpTrustAll { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "HTTP.TRUST_ALL"), false); } }

		/// <summary>
		/// Returns the storage type name as a string. The descriptor lists Database, FileSystem and
		/// UploadService, and nothing here checks that the value is one of them.
		/// </summary>
		public String ContentStorageType { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE"), StorageType.Database); } }
		/// <summary>
		/// Raw mask text. Per the descriptor, it holds case-sensitive regular expressions separated
		/// by ';' that pick the files kept in the database when another storage type is chosen.
		/// </summary>
		public String ContentStorageTypeIgnoreMask { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_TYPE.IGNORE_MASK"), ""); } }
		public String ContentStorageDir { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_DIR"), "App_Data"); } }
		public String ContentStorageUrl { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL"), "http://localhost/UploadService"); } }
		/// <summary>
		/// Kept as a single 'login:pass' string; it is not split at the colon here.
		/// </summary>
		public String ContentStorageUrlCreds { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CONTENT.STORAGE_URL.CREDENTIALS"), ""); } }
		public String SharePath { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PATH"), ""); } }
		public String ShareLogin { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.LOGIN"), ""); } }
		public String SharePassword { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "SHARE.PASSWORD"), ""); } }

		public Boolean CryptoServiceEnabled { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.ENABLED"), false); } }
		/// <summary>
		/// Read as a plain string, unlike FtpUrl, so no URI parsing happens here even though the
		/// descriptor types it as Uri.
		/// </summary>
		public String CryptoServiceUrl { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "CRYPTO_SERVICE.URL"), ""); } }


		public Boolean UnpReady { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "UNP.READY"), false); } }
		/// <summary>
		/// The fallback is TimeSpan.Zero, while the descriptor Value is one hour.
		/// </summary>
		public TimeSpan UnpErrorTimeout { get { return Parser.ParseTime(PropertyValue(TAG_PREFIX + "UNP.TIMEOUT"), TimeSpan.Zero).Value; } }

		public String NodeId { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "NODE_ID"), ""); } }

		/// <summary>
		/// Raw header text; per the descriptor, parameter=value pairs are separated by a backslash.
		/// </summary>
		public String Headers { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "HEADERS"), ""); } }

		public Boolean AttachmentUnpackEnabled { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.UNPACK.ENABLED"), false); } }
		/// <summary>
		/// Per the descriptor, this keeps the archive itself after its content has been unpacked,
		/// so it pairs with AttachmentUnpackEnabled.
		/// </summary>
		public Boolean AttachmentSaveZipEnabled { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "CONTENT.SAVE_PACK.ENABLED"), false); } }

		public Boolean QueueStatusEnabled { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SMEV.QUEUE_STATUS.ENABLED"), false); } }
		/// <summary>
		/// The fallback 0 equals the descriptor default for this incoming-message quota.
		/// </summary>
		public Int32 MaxMessages { get { return Parser.ParseInt(PropertyValue(TAG_PREFIX + "SCAN.MAX_MESSAGES"), 0); } }
		public String Wsdl { get { return Parser.ParseString(PropertyValue(TAG_PREFIX + "WSDL"), ""); } }
		public Boolean SaveNamespace { get { return Parser.ParseBool(PropertyValue(TAG_PREFIX + "SAVE.NAMESPACE"), false); } }
	}
}
