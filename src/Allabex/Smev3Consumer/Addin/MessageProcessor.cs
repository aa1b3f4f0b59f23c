/*
 * Acts as the SMEV 3 side of a channel. Outgoing channel messages become signed SendRequestRequest
 * SOAP calls; their files are packed, hashed and signed, then either uploaded over FTP or HTTP S3
 * or embedded as MTOM parts, and the reply is stored as a SendRequestResponse correlated with the
 * request. In the other direction, timers that restart themselves send signed GetResponseRequest
 * polls per selector. Each answer is matched to its request by looking up the SendRequestResponse
 * with the same Subject, stored as a GetResponseResponse with its attachments, and acknowledged
 * with an AckRequest. Signing uses either a remote crypto service or shared local signer objects
 * numbered by queue; the threads that touch those objects are recorded so Dispose can release
 * them. Polling starts only after StartRequestSmevMessages, whose token most polling-side database
 * calls use.
 */
using Ionic.Zip;
using Allabex.Core.Smev;
using Allabex.Core.Smev.Utils;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Data;
using Allabex.RemoteMessaging.Lib;
using Allabex.RemoteMessaging.Lib.Mime;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Consumer.Addin.Adapters;
using Allabex.Smev3Consumer.Addin.Adapters.HttpS3;
using Allabex.UploadService.Client;
using Allabex.WinCrypto;
using Microsoft.Web.Services3;
using Microservices.Smev3Channels.HttpS3API;
using MimeKit;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml;
using DAO = Allabex.RemoteMessaging.DAO;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Класс обработчика сообщений СМЭВ.
	/// </summary>
	public sealed class MessageProcessor : MessageReceiverBase<ServiceChannel>, IDisposable
	{
        /// <summary>
        /// Глобальное блокировочное значение.
        /// </summary>
        private object _signDataLock = new object();

        /// <summary>
        /// Потоки используемые для подписи запроса GetResponse для FTP.
        /// </summary>
        private volatile ConcurrentDictionary<Int32, Boolean> _threadSigners0 = new ConcurrentDictionary<Int32, Boolean>();

        /// <summary>
        /// Потоки используемые для подписи исходящего запроса.
        /// </summary>
        private volatile ConcurrentDictionary<Int32, Boolean> _threadSigners1 = new ConcurrentDictionary<Int32, Boolean>();

        /// <summary>
        /// Потоки используемые для подписи ответа SendResponse.
        /// </summary>
        private volatile ConcurrentDictionary<Int32, Boolean> _threadSigners2 = new ConcurrentDictionary<Int32, Boolean>();

        /// <summary>
        /// The fields below are set once in the constructor, except for the polling state
        /// (cancelToken, started, requestTimerInterval) and the cached certificate.
        /// </summary>
        private IMessageService service;
		private Smev3Adapter smev3Adapter;
		private Templates templates;
		/// <summary>
		/// Holds one timer per selector per scan thread, built in InitTimers. Each timer has
		/// AutoReset off and is restarted by hand at the end of its own tick.
		/// </summary>
		private List<ValueTimer> requestTimers;
		/// <summary>
		/// The scan interval in milliseconds, stored by StartRequestSmevMessages. A tick that
		/// reports a message restarts its timer at 1 ms instead of this value.
		/// </summary>
		private double requestTimerInterval;
		/// <summary>
		/// Stays null until StartRequestSmevMessages assigns it. After that, the timer path,
		/// SendMessageToChannel, SmevAck and the error saves in CheckIfMtomResponse pass this token
		/// rather than the caller's transaction.
		/// </summary>
		private ReliableToken cancelToken;
		/// <summary>
		/// Set under lock in StartRequestSmevMessages and cleared by OnCancel. The timer handler
		/// reads it in its finally block to decide whether to rearm, so clearing it stops polling
		/// after any tick already in flight.
		/// </summary>
		private bool started;
		private FtpAdapter uploadFtpAdapter;
		private FtpAdapter downloadFtpAdapter;
		public WebAdapter webAdapter;
		/// <summary>
		/// Built once by ParseHeaders. Every send copies it into a new NameValueCollection before
		/// adding SOAPAction or MTOM headers, so this shared instance is not modified by any
		/// request.
		/// </summary>
		private NameValueCollection addHeaders;
        private HttpS3Adapter uploadHttpS3Adapter;
        private HttpS3Adapter downloadHttpS3Adapter;
		private ServiceChannel channel;
        /// <summary>
        /// Lazily filled by GetCertificate with the first configured certificate found in the
        /// machine store. It is used only when no per-message serial number is given.
        /// </summary>
        private X509Certificate2 _certificate;
        /// <summary>
        /// Status categories of GetResponse answers that are only acknowledged and recorded on the
        /// original message as a StatusCategory_ property. They never produce a GetResponseResponse
        /// in the channel.
        /// </summary>
        private static readonly string[] IgnoreStatuses = { "requestIsQueued", "requestIsAcceptedBySmev", "requestIsProcessed", "underProcessing", "responseIsQueued", "responseIsAcceptedBySmev", "responseIsProcessed", "messageIsArchived", "messageIsDelivered" };

		/// <summary>
		/// Создает новый экземпляр класса обработчика сообщений СМЭВ.
		/// </summary>
		/// <param name="service">Сервис в режиме работы которого функционирует обработчик.</param>
		/// <param name="channel">Канал обработки шлюза.</param>
		/// <param name="smev3Adapter">Адаптер для работы с шлюзом СМЭВ.</param>
		/// <param name="templates">Набор шаблонов сообщений шлюза.</param>
		public MessageProcessor(IMessageService service, ServiceChannel channel, Smev3Adapter smev3Adapter, Templates templates)
			: base(channel)
		{
			if (smev3Adapter == null) throw new ArgumentNullException("smev3Adapter");

			this.service = service;
			this.smev3Adapter = smev3Adapter;
			this.templates = templates;
            this.channel = channel;

			// Upload and download use separate FTP adapter instances so each can carry its own
			// progress handler. Progress is logged only when tracing is on and the file size is
			// known (greater than zero).
			uploadFtpAdapter = new FtpAdapter(service, channel);
			uploadFtpAdapter.UploadProgress += (s, e) =>
			{
				if (Channel.IsTrace && e.FileSize > 0) LogTrace(string.Format("Загрузка на Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
			};

			downloadFtpAdapter = new FtpAdapter(service, channel);
			downloadFtpAdapter.DownloadProgress += (s, e) =>
			{
				if (Channel.IsTrace && e.FileSize > 0) LogTrace(string.Format("Загрузка с Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
			};

            // S3 transfers likewise get one adapter for uploads in SendMessageToSmev and one for
            // downloads in SendMessageToChannel. They are chosen whenever the HttpS3Url setting is
            // not blank.
            uploadHttpS3Adapter = new HttpS3Adapter(service, channel);
            downloadHttpS3Adapter = new HttpS3Adapter(service, channel);

            webAdapter = new WebAdapter(channel);
			if (channel.Settings.UseWebProxy)
			{
				webAdapter.WebProxy = service.GetInfo().WebProxySettings.CreateWebProxy();
			}
			// The timeout is cast from fractional seconds to an integer, which drops the fraction:
			// an HttpTimeout of 90.7 seconds becomes 90.
			webAdapter.Timeout = (Int32)channel.Settings.HttpTimeout.TotalSeconds;
			webAdapter.Expect100Continue = channel.Settings.Expect100Continue;

			// The headers are parsed before the timers exist, because every request built later
			// copies addHeaders.
			addHeaders = ParseHeaders();

            // Sets a static flag in SoapHeaderUtils, so it affects every instance in the process.
            // The timers are only created here; nothing is polled until StartRequestSmevMessages
            // runs.
            EnableStaticSigner();
            InitTimers(channel.Settings.ScanThreads, channel.Settings.ScanThreadsSelector);
        }

		/// <summary>
		/// Reads the Headers setting as alternating names and values separated by backslashes. For
		/// example, "X-A\1\X-B\2" gives X-A=1 and X-B=2. A setting with no backslash yields an
		/// empty collection, an odd trailing name is dropped, and a repeated name keeps its last
		/// value.
		/// </summary>
		private NameValueCollection ParseHeaders()
		{
			var result = new NameValueCollection();
			string[] hs = Channel.Settings.Headers.Split('\\');
			if (hs.Length > 1)
			{
				string name = "";
				for (int i = 0; i < hs.Length; i++)
				{
					if ((i % 2) == 0)
					{
						name = hs[i];
					}
					else
					{
						// A pair whose name part is empty is skipped entirely. A null value is
						// stored as an empty string.
						if (!string.IsNullOrEmpty(name)) result[name] = (hs[i] ?? "");
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Возвращает значение, указывающее, запущен ли обработчик сообщений СМЭВ.
		/// </summary>
		public bool IsStarted
		{
			get { return started; }
		}

        /// <summary>
        /// Creates threadCount timers for each selector. A selector is either the single word ALL
        /// or a pair "a|b", and selectors are separated by ';'. For example, "ALL;x|y" with
        /// threadCount 2 gives four timers, two polling with each selector.
        /// </summary>
        private void InitTimers(int threadCount, string scanThreadsSelector)
        {
            requestTimers = new List<ValueTimer>();
            // Список селекторов
            List<string[]> selectors = new List<string[]>(scanThreadsSelector.Split(';').Select(v => v.Split('|')));
            // Rejects an entry that is empty, a single token other than ALL, or a pair with an
            // empty half. An empty setting therefore fails, because splitting "" yields one entry
            // [""]. An entry with three or more parts is not rejected here.
            if (selectors.Any(s => (s.Length == 0 || (s.Length == 1 && !s[0].Equals("ALL")) || (s.Length == 2 && (string.IsNullOrEmpty(s[0]) || string.IsNullOrEmpty(s[1]))))))
                throw new SettingsException("Неправильно указана настройка", "SMEV3CONS.SCAN.THREADS.SELECTOR");
            if (selectors.Count == 0)
                selectors.Add(new string[] { "ALL" });

            foreach (var selector in selectors)
            {
                for (int i = 0; i < threadCount; i++)
                {
                    // AutoReset is false so that a tick cannot overlap itself.
                    // requestTimer_Elapsed rearms the timer only after its work finishes.
                    var threadTimer = new ValueTimer { AutoReset = false, Selector = selector };
                    threadTimer.Elapsed += requestTimer_Elapsed;
                    requestTimers.Add(threadTimer);
                }
            }
        }

        /// <summary>
        /// Обрабатывает поступающее SOAP сообщение.
        /// </summary>
        /// <param name="msg">Исходящее сообщение.</param>
        /// <param name="reliable">Ссылка на транзакцию запущенную в вызывающем коде.</param>
		/// <returns>Входящее сообщения.</returns>
		public override Message ReceiveMessage(Message msg, ReliableToken reliable)
		{
			// Channel messages received by this receiver are forwarded straight to SMEV as a
			// SendRequestRequest.
			return SendMessageToSmev(msg, reliable);
		}

		/// <summary>
		/// Обрабатывает поступающее SOAP сообщение.
		/// </summary>
		/// <param name="msg">Исходящее сообщение.</param>
		/// <param name="reliable">Ссылка на транзакцию запущенную в вызывающем коде.</param>
		/// <returns>Входящее сообщения.</returns>
		public Message SendMessageToSmev(Message msg, ReliableToken reliable)
		{
			// проверяем готовность параметров
			if (msg == null) throw new ArgumentNullException("msg");
			// Both arguments are required. The reliable token scopes every database read and write
			// on the request side.
			if (reliable == null) throw new ArgumentNullException("reliable");

			// These values outlive the first block. batonId becomes the Subject of both the
			// request and the SendRequestResponse; respHeaders and responseXml fill the response
			// message built afterwards.
			string batonId;
			NameValueCollection respHeaders;
			string responseXml;
			{
                MessageProperty batonProp;
				bool useHttpS3 = false;
				// Any exception up to the SMEV reply marks the outgoing message ERROR with the
				// exception text, saves it in finally and is rethrown. In that case the response
				// part below is not reached.
				try
				{
					// проверяем сообщение
					MessageValidator.CheckReceiveMessage(Channel.GetInfo(), msg);

                    // A message with no contents at all is rejected before any attachment work,
                    // because the primary content is read from it later.
                    if (!msg.Contents.Any()) throw new MessageException($"Отсутствует контент сообщения {msg}.");

                    // A configured HttpS3Url switches reference attachments from FTP to S3. MTOM,
                    // when requested, takes precedence over both.
                    if (!string.IsNullOrWhiteSpace(channel.Settings.HttpS3Url)) useHttpS3 = true;

                    // определим, есть ли MTOM-вложения
                    var isMtom = msg.Properties.Any(p => p.Name.Equals("{IS_MTOM}"));

					// отдельно подготавливаем вложения
					var attachmentHeaders = new List<RefAttachmentHeader>();
					// attachmentHeaders collect references to files uploaded via FTP or S3, while
					// uploadAttachmentHeaders collect MTOM parts with their bytes. The template
					// receives both lists.
					var uploadAttachmentHeaders = new List<AttachmentHeader>();

					// доп параметры для поддержки ContentID
					string[] currentContentIds = (msg.Properties.FirstOrDefault(p => p.Name.StartsWith("{CONTENT_ID}")))?.Value?.Split('|');
					// The Content-IDs from the {CONTENT_ID} property are split on '|' and handed
					// out in order, one per attachment header created. When they run out, MTOM
					// falls back to the file name and FTP or S3 uploads receive null.
					int currentContentIdNum = 0;

					// Ограничение на входные данные
					var inputValues = msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT}")).ToList();
					// Input order is plain references first, then text values, then Base64 values.
					// This order decides zip entry order, Content-ID assignment and which element
					// is the last iteration that saves a pack.
					inputValues.AddRange(msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT_TEXT}")).ToList());
					inputValues.AddRange(msg.Properties.Where(p => p.Name.StartsWith("{REF_ATTACHMENT_BASE64}")).ToList());

					if (inputValues.Count > 0)
					{
						// прикрепление утилитой
						string packNameProp = "";
						{
							var p = msg.FindProperty("{PACK_NAME}");
							if (p != null)
							{
								packNameProp = p.Value.Trim();
								// The pack name gets .zip appended when its extension differs in
								// any letter case. For example, "docs" becomes "docs.zip", while
								// "DOCS.ZIP" is kept as is.
								if (Path.GetExtension(packNameProp).ToLower() != ".zip") packNameProp += ".zip";
							}
						}

						//для создании подписи для названия файлов
						string[] signProp = null;
						{
							var p = msg.FindProperty("{SIGN_NAME}");
							// {SIGN_NAME} lists attachment names separated by '|'. Each listed
							// file gets a detached signature added as another attachment.
							if (p != null) signProp = p.Value.Split('|');
						}

						List<PlaceAttachType> prop = new List<PlaceAttachType>();
						{
							// Each '|'-separated entry of {PLACE_ATTACH_ATT_TO_XML} is split on
							// backslashes. Entries with fewer than three fields are ignored,
							// fields four to eight are passed as null when absent, and anything
							// beyond eight fields is dropped.
							var p = msg.FindProperty("{PLACE_ATTACH_ATT_TO_XML}");
							if (p != null)
							{
								foreach (string pp in p.Value.Split('|'))
								{
									string[] placeFields = pp.Split('\\');
									if (placeFields.Length > 2)
									{
										prop.Add(new PlaceAttachType(
											placeFields[0],
											placeFields[1],
											placeFields[2],
											placeFields.Length > 3 ? placeFields[3] : null,
											placeFields.Length > 4 ? placeFields[4] : null,
											placeFields.Length > 5 ? placeFields[5] : null,
											placeFields.Length > 6 ? placeFields[6] : null,
											placeFields.Length > 7 ? placeFields[7] : null));
									}
								}
							}
						}

						// A zip is built only when {PACK_NAME} was given. Entry names use UTF-8
						// only when needed, with the 866 code page as the provisional encoding,
						// and the fastest compression level is used.
						ZipFile zip = null;
						if (!string.IsNullOrEmpty(packNameProp))
						{
							zip = new ZipFile()
							{
								AlternateEncoding = Encoding.UTF8,
								ProvisionalAlternateEncoding = Encoding.GetEncoding(866),
								AlternateEncodingUsage = ZipOption.AsNecessary,
								CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed,
							};
						}

							// The bound is read again on each pass, so signature entries appended
							// inside the loop are processed by the same loop. In pack mode they
							// count toward the last iteration that saves the zip.
							for (int ip = 0; ip < inputValues.Count; ip++)
							{

								MessageProperty refProp = inputValues[ip];
								byte[] fileBytes = null;

								NetworkCredential credMain = null;
								string refProp_Value = refProp.Value;
								string givenFileName = null;

                                // A reference starting with two backslashes is a network share
                                // path. Credentials come from the Share.Login and Share.Password
                                // message properties, and a connection to the file's folder is
                                // opened only when a login is present.
                                if (refProp.Name.StartsWith("{REF_ATTACHMENT}") && refProp_Value.StartsWith(@"\\"))
                                {
                                    // ссылка в сетевую папку
                                    var shareLogin = msg.FindProperty("Share.Login");
                                    var shareLoginVal = shareLogin == null ? "" : shareLogin.Value;
                                    var sharePassVal = msg.FindProperty("Share.Password");
                                    var sharePass = sharePassVal == null ? "" : sharePassVal.Value;

                                    if (!string.IsNullOrWhiteSpace(shareLoginVal))
                                    {
                                        credMain = new NetworkCredential(shareLoginVal, sharePass);
                                        FileAdapter.OpenShareConnection(Path.GetDirectoryName(refProp_Value), credMain);
                                    }
                                    // In pack mode the bytes are needed for the zip entry now.
                                    // Otherwise the path is kept, and the file is read later only
                                    // if hashing, XML editing or signing needs it.
                                    if (zip != null) fileBytes = File.ReadAllBytes(refProp_Value);
                                    // The name suffix starts after the 16-character prefix plus
                                    // one separator, so "{REF_ATTACHMENT}_a.pdf" names the
                                    // attachment "a.pdf".
                                    if (refProp.Name.Length > 16) givenFileName = refProp.Name.Substring(17);
                                }
                                else if (refProp.Name.StartsWith("{REF_ATTACHMENT}") && refProp_Value.StartsWith("http"))
                                {
                                    // ссылка в интернет
                                    var httpParams = refProp_Value.Split('|');
                                    var url = httpParams[0];

                                    if (refProp.Name.Length > 16) givenFileName = refProp.Name.Substring(17);
                                    NetworkCredential cred = null;
                                    NameValueCollection headers = null;

                                    // The value is "url|login|password|scheme". With "Basic" as
                                    // the fourth field an Authorization header carries Base64 of
                                    // "login:password"; otherwise login and password become a
                                    // NetworkCredential. A bare url is fetched without
                                    // credentials.
                                    if (httpParams.Length > 1) {
                                        if (httpParams.Length > 3 && httpParams[3] == "Basic") headers = new NameValueCollection
                                        { { "Authorization", $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{httpParams[1]}:{(httpParams.Length > 2 ? httpParams[2] : "")}"))}" } };
                                        else cred = new NetworkCredential(httpParams[1], httpParams.Length > 2 ? httpParams[2] : "");
                                    }

                                    fileBytes = Channel.GetWebAdapter().DownloadBin(url, null, headers, out var respHeaders2, cred);
                                    // Outside pack mode the download is written to a random file
                                    // in TempDir, and refProp_Value now points at that copy. Later
                                    // reads and uploads use that copy, and a name taken from the
                                    // path becomes the random file name.
                                    if (zip == null) File.WriteAllBytes(refProp_Value = Path.Combine(service.Config.TempDir, Path.GetRandomFileName()), fileBytes);
                                }
                                else if (refProp.Name.StartsWith("{REF_ATTACHMENT_TEXT}"))
                                {
                                    // ссылка на текстовое содержимое файла
                                    if (refProp.Name.Length > 21) givenFileName = refProp.Name.Substring(22);

                                    // Text values are stored as UTF-8 bytes. The prefix here is 21
                                    // characters, so the name starts at index 22, and the temp
                                    // file is only written outside pack mode.
                                    var newPath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                                    fileBytes = Encoding.UTF8.GetBytes(refProp_Value);
                                    if (zip == null) File.WriteAllBytes(newPath, fileBytes);
                                    refProp_Value = newPath;
                                }
                                else if (refProp.Name.StartsWith("{REF_ATTACHMENT_BASE64}"))
                                {
                                    // ссылка на содержимое файла в кодировке Base64
                                    if (refProp.Name.Length > 23) givenFileName = refProp.Name.Substring(24);

                                    var newPath = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                                    // Base64 values are decoded here, so malformed input throws
                                    // FormatException and fails the whole send. The name starts at
                                    // index 24, after the 23-character prefix and a separator.
                                    fileBytes = Convert.FromBase64String(refProp_Value);
                                    if (zip == null) File.WriteAllBytes(newPath, fileBytes);
                                    refProp_Value = newPath;
                                }
                                else if (refProp.Name.StartsWith("{REF_ATTACHMENT}") && refProp.Name.Length > 16)
                                {
                                    // указано имя файла
                                    givenFileName = refProp.Name.Substring(17);
                                }
                                // Without an explicit name the file name of the path is used. For
                                // example, "\\srv\share\a.pdf" gives "a.pdf", but a text or Base64
                                // value without a suffix gets its random temp name.
                                givenFileName = givenFileName ?? Path.GetFileName(refProp_Value);

                                // обработка вложения
                                PlaceAttachType propData;
                                // When this file is named as an attachment in a placement entry,
                                // its hash and MIME type are stored on that entry. They are set
                                // only at this point, so an XML file processed before its
                                // attachments sees entries without them.
                                if ((propData = PlaceAttachType.FirstByAttachmentName(prop, givenFileName)) != null)
                                {
                                    if (!string.IsNullOrEmpty(propData.PlaceHashTag)) propData.Hash = Encoding.UTF8.GetString(GetHash(fileBytes ??= File.ReadAllBytes(refProp_Value)));
                                    if (!string.IsNullOrEmpty(propData.PlaceMimeTag))
                                    {
                                        propData.Mime = Types.GetMimeType(givenFileName);
                                    }
                                }
                                // обработка XML-файла
                                var placesInXml = PlaceAttachType.GetListByXmlName(prop, givenFileName);
                                if (placesInXml.Count > 0)
                                {
                                    // PreserveWhitespace keeps the file's formatting through the
                                    // load and save, and a null XmlResolver stops external
                                    // resources from being resolved during the load.
                                    XmlDocument xDoc = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };

                                    using (var readerU = new MemoryStream(fileBytes ??= File.ReadAllBytes(refProp_Value)))
                                    using (var writerU = new MemoryStream())
                                    {
                                        xDoc.Load(readerU);

                                        foreach (PlaceAttachType row in placesInXml)
                                        {
                                            row.ReplaceHashNode(xDoc);
                                            row.ReplaceMimeNode(xDoc);
                                        }
                                        
                                        xDoc.Save(writerU);
                                        // The edited XML replaces the bytes used for the zip,
                                        // signing and MTOM. Outside pack mode it is also written
                                        // back over refProp_Value, which for a plain local
                                        // reference is the caller's file itself.
                                        fileBytes = writerU.ToArray();

                                        if (zip == null) File.WriteAllBytes(refProp_Value, fileBytes);
                                    }
                                }
                                // Назначение подписи
                                if (signProp != null && signProp.Contains(givenFileName))
                                {
                                    var signFileName = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                                    File.WriteAllBytes(signFileName, SignData(fileBytes ??= File.ReadAllBytes(refProp_Value), false));

                                    inputValues.Add(new MessageProperty
                                    {
                                        // Такая конструкция для совместимости со сценариями формирования пакетов
                                        Name = $"{{REF_ATTACHMENT}}_{givenFileName + ".sig"}",
                                        Value = signFileName
                                    });
                                }

                                // чтение бинарной последовательности вложения
                                if ((fileBytes == null)) fileBytes = File.ReadAllBytes(refProp_Value);
                                // Files that are missing or empty stop the whole send, naming the
                                // attachment in the error.
                                if ((fileBytes == null) || (fileBytes.Length == 0)) throw new InvalidOperationException("Загружаемый файл " + givenFileName + " пустой или не найден.");

                                // проверка на включение вложения в пакет и его формирование
                                if (zip != null) zip.AddEntry(givenFileName, fileBytes ?? File.ReadAllBytes(refProp_Value));

                                // создание заголовка вложения
                                if ((zip == null) || (ip == inputValues.Count - 1))
								{
									// In pack mode only the last iteration creates a header. It
									// saves the zip as TempDir\<pack name> and clears fileBytes so
									// that the upload reads the saved archive from disk.
									if ((zip != null) && (ip == inputValues.Count - 1))
                                    {
                                        fileBytes = null;
                                        zip.Save(refProp_Value = Path.Combine(service.Config.TempDir, givenFileName = packNameProp));
                                    }

									if (isMtom)
									{
										var ahNew = new AttachmentHeader { FileName = givenFileName ?? Path.GetFileName(refProp_Value) };
										// The next unused Content-ID from {CONTENT_ID} is taken,
										// or the file name when none is left. The same ID must
										// appear in the Content-ID header that PrepareMtom writes
										// for this part.
										ahNew.ContentId = ((currentContentIds != null) && (currentContentIds.Length > currentContentIdNum)) ? currentContentIds[currentContentIdNum++] : ahNew.FileName;
                                        
										using (Stream fs = ((fileBytes == null) ? FileAdapter.ReadFile(refProp_Value) : new MemoryStream(fileBytes)))
										using (var ms = new MemoryStream())
										{
											fs.CopyTo(ms);
											ms.Position = 0;
											ahNew.ContentObject = ms.ToArray();
											// The MTOM part carries its bytes and a PKCS#7
											// signature produced by SignData with the hash
											// attached, kept as the Base64 text that SignData
											// returns.
											ahNew.SignaturePkcs7 = Encoding.UTF8.GetString(SignData(ahNew.ContentObject, true));
										}
										ahNew.MimeType = Types.GetMimeType(ahNew.FileName);

										lock (uploadAttachmentHeaders) uploadAttachmentHeaders.Add(ahNew);
									}
                                    else if (useHttpS3)
                                    {
                                        // On S3 the adapter returns the directory, path, hash and
                                        // signature. Hash and signature arrive as bytes and are
                                        // stored in the header as UTF-8 text.
                                        var uploadResult = uploadHttpS3Adapter.UploadFile(refProp_Value, givenFileName, fileBytes,
                                            ((currentContentIds != null) && (currentContentIds.Length > currentContentIdNum)) ? currentContentIds[currentContentIdNum++] : null);
                                        var ahNew = new RefAttachmentHeader
                                        {
                                            FileUuid   = uploadResult.S3Dir,
                                            FileHash   = Encoding.UTF8.GetString(uploadResult.FileHash),
                                            FileMime   = Types.GetMimeType(uploadResult.S3FilePath),
                                            FileSign   = Encoding.UTF8.GetString(uploadResult.FileSignature)
                                        };
                                        lock (attachmentHeaders) attachmentHeaders.Add(ahNew);
                                    }
                                    else
									{
										// The FTP upload also gets the share credentials and the
										// transaction token. The header fields are filled the same
										// way as for S3, from the FTP directory and path.
										var uploadResult = uploadFtpAdapter.UploadFile(refProp_Value, credMain, reliable, givenFileName, fileBytes,
											((currentContentIds != null) && (currentContentIds.Length > currentContentIdNum)) ? currentContentIds[currentContentIdNum++] : null);
										var ahNew = new RefAttachmentHeader
										{
											FileUuid = uploadResult.FtpDir,
											FileHash = Encoding.UTF8.GetString(uploadResult.FileHash),
											FileMime = Types.GetMimeType(uploadResult.FtpFilePath),
											FileSign = Encoding.UTF8.GetString(uploadResult.FileSignature)
										};
										lock (attachmentHeaders) attachmentHeaders.Add(ahNew);
									}
								}
							}
					}

					// A caller-supplied MessageId is used unchanged as the SMEV message id and
					// Subject.
					batonProp = msg.FindProperty("MessageId");
					if (batonProp != null)
					{
						batonId = batonProp.Value;
					}
					else
					{
						// Генерируем баталон
						while (true)
						{
							// Otherwise a time-based GUID is generated and regenerated until no
							// incoming SendRequestRequest in this channel already has it as its
							// Subject.
							batonId = FtpAdapter.GenerateTimeBasedGuid().ToString();
							using (IDataQuery mgr = Channel.MessageDataAdapter.OpenQuery(reliable))
							{
								var query = DataQuery_SendRequestRequest_TakeLast1(mgr, batonId);
								if (query.RowCount() == 0) break;
							}
						}
					}

                    // проверка на тестовое сообщение
                    bool isTestMessage = false;
                    batonProp = msg.FindProperty("{TEST_MESSAGE}");
                    // {TEST_MESSAGE} is parsed as a boolean that defaults to false when the value
                    // cannot be parsed.
                    if (batonProp != null) isTestMessage = Parser.ParseBool(batonProp.Value, false);

                    // получение идентификатора связанного сообщения
                    string refId = "";
                    batonProp = msg.FindProperty("{REFERENCE_MESSAGE_ID}");
                    if (batonProp != null) refId = batonProp.Value;

					// Читаем контент {MESSAGE_PRIMARY_CONTENT}
					string content;
					// GetContent is used for the primary content, while the optional parts below
					// use FindContent. A blank primary content is rejected because it forms the
					// body of the request.
					MessageContentInfo contentInfo = msg.GetContent("{MESSAGE_PRIMARY_CONTENT}");
					using (MessageContent mc = Channel.GetMessageContent(contentInfo.LINK, reliable))
					{
						content = mc.Value.ReadToEnd();
						if (string.IsNullOrWhiteSpace(content)) throw new MessageContentException(string.Format("Пустой контент {0} сообщения {1}", mc, msg));
					}

					// Читаем контент {PERSONAL_SIGNATURE}
					string signContent = null;
					// The personal signature is optional and is passed to the template as is, or
					// as null.
					contentInfo = msg.FindContent("{PERSONAL_SIGNATURE}");
					if (contentInfo != null)
					{
						using (MessageContent mc = Channel.GetMessageContent(contentInfo.LINK, reliable))
						{
							signContent = mc.Value.ReadToEnd();
						}
					}

					// Читаем контент {ROUTING_BLOCK}
					string addInfo = null;
					contentInfo = msg.FindContent("{ROUTING_BLOCK}");
					if (contentInfo != null)
					{
						using (MessageContent mc = Channel.GetMessageContent(contentInfo.LINK, reliable))
						{
							var base64strAddInfo = mc.Value.ReadToEnd();
							if (!string.IsNullOrWhiteSpace(base64strAddInfo))
							{
								try
								{
									// The routing block is stored as Base64 and decoded to UTF-8
									// text. A bad Base64 string is reported as
									// InvalidOperationException, and any other failure is
									// rewrapped with its message.
									var addInfoBytes = Convert.FromBase64String(base64strAddInfo);
									addInfo = Encoding.UTF8.GetString(addInfoBytes);
								}
								catch (FormatException)
								{
									throw new InvalidOperationException("Входные данные в {ROUTING_BLOCK} не являются действительной строкой Base-64, поскольку содержат символ в кодировке, отличной от Base 64, больше двух символов заполнения или недопустимый символ среди символов заполнения.");
								}
								catch (Exception ex)
								{
									throw new Exception("Произошла ошибка: " + ex.Message);
								}
							}
						}
					}

                    // Ищем настройку номера сертификата
                    string certificateProp = null;
                    {
                        // A per-message certificate serial number must also appear in the
                        // channel's CertNumber list, which GetCertNumber checks.
                        var p = msg.FindProperty("{SMEV3CONS.CERT_NUMBER}");
                        if (p != null) certificateProp = p.Value;
                    }


                    // формируем тело SOAP-сообщения
                    var requestXml = templates.SendRequestRequest(batonId, refId, content, signContent, isTestMessage, attachmentHeaders, uploadAttachmentHeaders, addInfo, Channel.Settings.NodeId);


					//проверка на сохранение namespace
					string saveNamespace = null;
					string saveNamespaceVersion = null;
					// The namespace and version are taken from the unsigned XML that the template
					// produced, before signing rewrites the document.
					if (channel.Settings.SaveNamespace)
					{
						(saveNamespace, saveNamespaceVersion) = XmlNamespaceHelper.ExtractNamespaceAndVersion(requestXml, channel);
					}
					//конец проверки


					requestXml = SignSoapMessage(requestXml, certificateProp);
					// The signed request is stored on the message as request.xml. The message is
					// then reread so that later content lookups see the current content set.
					using (MessageContent mc = new MessageContent(msg.LINK))
					{
						mc.Name = "request.xml";
						mc.Type = "text/xml";
						mc.Length = requestXml.Length;
						mc.Comment = "Отправляемое SOAP сообщение.";
						mc.Value = new StringReader(requestXml);
						Channel.SaveMessageContent(mc, reliable);
					}
					Channel.RereadMessage(msg, reliable);

					//сохраняем namespace
					if (channel.Settings.SaveNamespace && !string.IsNullOrEmpty(saveNamespace))
					{
						// The NAMESPACE property keeps the version in its Format field.
						msg.AddNewProperty(new MessageProperty(msg.LINK)
						{
							Name = "NAMESPACE",
							Format = saveNamespaceVersion,
							Value = saveNamespace
						});
					}
					//конец сохранеия namespace







					Channel.SaveMessage(msg, reliable);
					// В режиме замкнутой среды меняем senderIdentifier в ответе
					if (Channel.Settings.UnpReady)
					{
						// In closed-environment mode the six characters after senderIdentifier="
						// in the content are kept. For example, senderIdentifier="ABC123" stores
						// ABC123, which GenerateGetResponseRequest later puts into its poll.
						int vsi = content.IndexOf("senderIdentifier=\"", StringComparison.OrdinalIgnoreCase);
						if (vsi > 0)
						{
							msg.AddNewProperty(new MessageProperty(msg.LINK)
							{
								Name = "senderIdentifier",
								Value = content.Substring(vsi + 18, 6)
							});
						}
					}
					// From here on the message is the SendRequestRequest identified by batonId.
					// The RECEIVING status is saved before the network call.
					msg.Name = "SendRequestRequest";
					msg.Subject = batonId;
					msg.SetStatus("RECEIVING");
					Channel.SaveMessage(msg, reliable);

					//preparing request
					var doNewHeaders = new NameValueCollection(addHeaders);
					doNewHeaders.Add("SOAPAction", smev3Adapter.SendAction);
					byte[] requestData = null;

                    // With MTOM, PrepareMtom builds a multipart body and adds its Content-Type and
                    // MIME-Version headers. Otherwise the body is the signed XML as UTF-8.
                    if (isMtom) PrepareMtom(uploadAttachmentHeaders, requestXml, ref requestData, ref doNewHeaders);
					else requestData = Encoding.UTF8.GetBytes(requestXml);

					// The trace decodes the whole body as UTF-8, including any binary MTOM parts.
					if (Channel.IsTrace)
					{
						LogTrace(string.Format("[Send,Link,{0}] Отправляемые заголовки (дополнительные):{1}{2}",
							msg.LINK, Environment.NewLine, ToString(doNewHeaders)));
						LogTrace(string.Format("[Send,Link,{0}] Отправляемый запрос:{1}{2}",
							msg.LINK, Environment.NewLine, Encoding.UTF8.GetString(requestData)));
					}
					//конец preparing request


					//sending to Smev
					byte[] respBytes = smev3Adapter.SendBinMessage(requestData, Channel.Settings.Wsdl, ref doNewHeaders, reliable, out respHeaders);
					// The response is parsed by its Content-Type. For an MTOM reply only the root
					// XML part is kept as responseXml.
					responseXml = CheckIfMtomResponse(respBytes, respHeaders["Content-Type"], msg);


					if (Channel.IsTrace)
					{
						LogTrace(string.Format("[Send,Link,{0}] Отправляемые заголовки:{1}{2}",
							msg.LINK, Environment.NewLine, ToString(doNewHeaders)));
						LogTrace(string.Format("[Send,Link,{0}] Полученные заголовки:{1}{2}",
							msg.LINK, Environment.NewLine, ToString(respHeaders)));
						LogTrace(string.Format("[Send,Link,{0}] Полученный ответ на запрос:{1}{2}",
							msg.LINK, Environment.NewLine, responseXml));
					}
					//конец sending



					// Отваязываемся от контента
					contentInfo = msg.FindContent("{MESSAGE_PRIMARY_CONTENT}");
					// Once sent, the primary content, personal signature and routing block are
					// deleted from the message. A failed delete is only logged, so it cannot fail
					// a send that already reached SMEV.
					if (contentInfo != null)
					{
						try
						{
							Channel.DeleteMessageContent(contentInfo.LINK, reliable);
							Channel.RereadMessage(msg, reliable);
						}
						catch (Exception ex)
						{
							LogError(ex);
						}
					}
					// Отваязываемся от контента {PERSONAL_SIGNATURE}
					contentInfo = msg.FindContent("{PERSONAL_SIGNATURE}");
					if (contentInfo != null)
					{
						try
						{
							Channel.DeleteMessageContent(contentInfo.LINK, reliable);
							Channel.RereadMessage(msg, reliable);
						}
						catch (Exception ex)
						{
							LogError(ex);
						}
					}

					// Отваязываемся от контента {ROUTING_BLOCK}
					contentInfo = msg.FindContent("{ROUTING_BLOCK}");
					if (contentInfo != null)
					{
						try
						{
							Channel.DeleteMessageContent(contentInfo.LINK, reliable);
							Channel.RereadMessage(msg, reliable);
						}
						catch (Exception ex)
						{
							LogError(ex);
						}
					}

					// проверяем сформированное сообщение на наличие ошибки Fault.
					if (TryLoadSoapEnvelope(responseXml, out SoapEnvelope soap))
					{
						// A reply that parses as a SOAP envelope with a Fault becomes an error,
						// which marks the message ERROR. A reply that does not parse skips this
						// check.
						if (soap.Fault != null)
						{
							throw new InvalidOperationException(string.Format("При чтении ответного сообщения получена ошибка Fault: {0}", soap.Fault.Message));
						}
					}
					if (Channel.IsTrace) LogTrace($"Начало установки статуса. Время [{DateTime.Now}], msgId: [{msg.GUID}]");
					// Closed-environment mode leaves the request WAITING for the timers to poll
					// it. Otherwise it ends as DELIVERED for async messages or COMPLETED.
					msg.SetStatus(Channel.Settings.UnpReady ? "WAITING" : (msg.Async ? "DELIVERED" : "COMPLETED"));
					if (Channel.IsTrace) LogTrace($"Конец установки статуса. Время [{DateTime.Now}], msgId: [{msg.GUID}]");
				}
				catch (Exception ex)
				{
					// The status is set before the finally block saves the message, so the error
					// text is stored before the caller sees the exception.
					msg.SetStatus("ERROR", ex.ToString());
					throw;
				}
				finally { Channel.SaveMessage(msg, reliable); }
			}

            // Подготавливаем сообщение на прием в канал. Входное сообщение будет помещено в выходную очередь канала.
            Message respMsg = new Message();
			// The reply becomes a SendRequestResponse with the same Subject, addressed back to the
			// sender. Its later lookup by Subject is how GetResponse answers find their request.
			try
			{
                PrepareResponseMessage(respMsg, reliable);
				respMsg.To = msg.From;
				respMsg.Name = "SendRequestResponse";
				respMsg.Subject = batonId;
                Channel.SaveMessage(respMsg, reliable);

                // устанавливаем Http-заголовки и статус
                foreach (string key in respHeaders.AllKeys)
				{
					// Every HTTP response header is stored as an HttpHeader.<name> property.
					var prop = new MessageProperty(respMsg.LINK)
					{
						Name = "HttpHeader." + key,
						Value = respHeaders[key]
					};
					respMsg.AddNewProperty(prop);
				}
                Channel.SaveMessage(respMsg, reliable);
                try
				{
					// A validation failure only marks the response ERROR; it is still correlated,
					// stored and returned.
					MessageValidator.CheckResponseMessage(Channel.GetInfo(), respMsg);
				}
				catch (Exception e)
				{
					respMsg.SetStatus("ERROR", e.ToString());
				}

                // Both messages are saved after correlation, so each stores the link to the other.
                // The original lookup in GenerateGetResponseRequest reads CorrLINK from the
                // response.
                CorrelateMessages(msg, respMsg);

                Channel.SaveMessage(msg, reliable);
                Channel.SaveMessage(respMsg, reliable);

				// Передаем входящее сообщение в канал (в выходную очередь канала)
				using (MessageContent mc = new MessageContent(respMsg.LINK))
				{
					mc.Name = "response.xml";
					mc.Type = "text/xml";
					mc.Length = responseXml.Length;
					mc.Comment = "Полученное SOAP сообщение.";
					mc.Value = new StringReader(responseXml);
					Channel.SaveMessageContent(mc, reliable);
				}

                // The message is re-fetched from the channel so the caller gets its stored state
                // with the response.xml content.
                return Channel.GetMessage(respMsg.LINK, reliable);
			}
			catch (Exception ex)
			{
				// Failures here are reported as a channel error and logged, and the method returns
				// null instead of throwing, even though the request itself was already sent.
				Channel.SetError(ex.Wrap());
				LogError(ex);
				return null;
			}
            finally { respMsg.Dispose(); }
		}

		/// <summary>
		/// Извлекает XML ответа из полученных данных, в том числе из MTOM-сообщения.
		/// </summary>
		/// <param name="responseData">Данные ответа</param>
		/// <param name="contentType">Заколовок определения типа контента ответа</param>
		/// <param name="msg">Сообщение, вызвавшее ответ</param>
		/// <returns>Полученный от запроса XML</returns>
		/// <exception cref="InvalidOperationException"></exception>
		private string CheckIfMtomResponse(byte[] responseData, string contentType, Message msg)
		{
			string responseXml;

            // The raw UTF-8 text is kept as the result for non-multipart replies and for the error
            // text of an empty multipart.
            string responseXmlTemp = Encoding.UTF8.GetString(responseData);
            MimeEntity responseEntity;

            using (var responseDataMem = new MemoryStream(responseData))
            {
                try
                {
                    // A header that MimeKit cannot parse, or a body that does not match it, marks
                    // the request ERROR and saves it with the polling token before rethrowing.
                    responseEntity = MimeEntity.Load(ContentType.Parse(contentType), responseDataMem);
                }
                catch (Exception ex)
                {
                    LogTraceSpecial(msg.GUID, $"Начало установки и сохранения сообщения [{msg}] со статусом ОШИБКА в СМЭВ");
                    msg.SetStatus("ERROR", ex.ToString());
                    Channel.SaveMessage(msg, cancelToken);
                    LogTraceSpecial(msg.GUID, $"Конец установки и сохранения сообщения [{msg}] со статусом ОШИБКА в СМЭВ");
                    throw;
                }
            }
            // A multipart reply without parts is rejected, and the raw text is included in the
            // error.
            if (responseEntity is Multipart outMp && outMp.Count == 0)
            {
                throw new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseXmlTemp);
            }

            try
            {
                if (responseEntity is Multipart outMp2)
                {
                    // The first MIME part is taken as the SOAP root and read as UTF-8.
                    MimePart rootOut = (MimePart)(outMp2).First();
                    using (StreamReader sr = new StreamReader(rootOut.Content.Open(), Encoding.UTF8))
                    {
                        responseXml = sr.ReadToEnd();
                    }
                }
                else
                {
                    responseXml = responseXmlTemp;
                }
            }
            catch (Exception ex)
            {
                LogTraceSpecial(msg.GUID, $"Начало установки статуса ОШИБКА для сообщения [{msg}] в СМЭВ");
                msg.SetStatus("ERROR", ex.ToString());
                LogTraceSpecial(msg.GUID, $"Конец установки статуса ОШИБКА для сообщения [{msg}] в СМЭВ");
                LogTraceSpecial(msg.GUID, $"Начало сохраненеия сообщения [{msg}] с ОШИБКОЙ. в СМЭВ");
                Channel.SaveMessage(msg, cancelToken);
                LogTraceSpecial(msg.GUID, $"Конец сохраненеия сообщения [{msg}] с ОШИБКОЙ. в СМЭВ");
                throw;
            }

			return responseXml;
		}

		/// <summary>
		/// Запускает обработчик сообщений СМЭВ.
		/// </summary>
		/// <param name="token"></param>
		/// <param name="scanInterval">Интервал сканирования очереди отправки сообщений СМЭВ.</param>
		public void StartRequestSmevMessages(TimeSpan scanInterval, ReliableToken token)
		{
			// The unlocked check skips the lock on repeat calls. The check inside the lock makes
			// sure only one caller starts the timers.
			if (started) return;

			lock (this)
			{
				if (started) return;
				started = true;
				cancelToken = token;
				// Cancelling the token stops the timers through OnCancel. Each call that passes
				// the check adds another handler.
				token.Cancelled += (s, e) => { OnCancel(); };
                foreach (var timer in requestTimers)
                {
                    // Every timer gets the same interval, and the value is kept so that ticks can
                    // restore it after a 1 ms fast restart.
                    timer.Interval = requestTimerInterval = scanInterval.TotalMilliseconds;
                    timer.Start();
                }
			}
		}

		/// <summary>
		///  Этот метод вызывается, когда канал останавливается.
		/// </summary>
		private void OnCancel()
		{
            // Stopping a timer does not end a tick already running. Clearing started keeps that
            // tick from rearming its timer in its finally block.
            foreach (var timer in requestTimers) timer.Stop();
            started = false;
		}

        /// <summary>
        /// Обработчик таймера в методе формирования баталона на стороне СУВ.
        /// </summary>
        /// <param name="sender">Источник сообщения.</param>
        /// <param name="e">Аргументы таймера.</param>
		/// <exception cref="InvalidOperationException"></exception>
        private void requestTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
            // hasMessageToSend stays false in closed-environment mode, so those ticks always rearm
            // at the normal interval.
            bool hasMessageToSend = false;
            IEnumerable<Message> respMsgs = new List<Message>();
            ValueTimer currTimer = (ValueTimer)sender;

            try
            {
                // Формируется баталон-документ и вставляется в СМЭВ (для замкнутой среды)
                if (Channel.Settings.UnpReady)
                {
                    // In closed-environment mode each tick reads up to ScanPortion WAITING
                    // requests and polls SMEV once for each of them.
                    List<Message> ret = Channel.GetMessages("WAITING", null, Channel.MessageSettings.ScanPortion, cancelToken, out _);
                    if (ret.Count() != 0) respMsgs = ret;
                }

                // Requests are polled in parallel with up to ScanThreads workers, each using this
                // timer's selector. In normal mode a single poll runs without a message.
                if (Channel.Settings.UnpReady) respMsgs.AsParallel().WithDegreeOfParallelism(Channel.MessageSettings.ScanThreads).ForAll((m) => GenerateGetResponseRequest(m, currTimer.Selector));
                
                else hasMessageToSend = GenerateGetResponseRequest(null, currTimer.Selector);
            }
            catch (Exception ex)
            {
                // OnlyLogThisException, raised when a response matches no stored request, is
                // traced but not set as a channel error. All other failures are also set as a
                // channel error.
                InvalidOperationException eex = new InvalidOperationException("Возникла ошибка в цикле обработки очереди сообщений СМЭВ.", ex);
                if (!(ex is OnlyLogThisException)) Channel.SetError(eex.Wrap());
                if (Channel.IsTrace) LogTrace(eex.ToString());
            }
            finally
            {
                if (started)
                {
                    // For example, with a 30000 ms interval, a poll that handled a response rearms
                    // after 1 ms to drain the queue. A poll that returned false (no ids in the
                    // answer) waits the full 30000 ms.
                    currTimer.Interval = hasMessageToSend ? 1 : requestTimerInterval;
                    currTimer.Start();
                }
            }
		}

        /// <summary>
        /// Получает номер сертификата для подписи SOAP запросов и ответов к сообщениям, настроенный в канале.
        /// </summary>
        /// <param name="certificateProp">Серийный номер сертификата ЭЦП, указанный в сообщении.</param>
        /// <returns>Серийный номер сертификата: указанный в сообщении или первый из настроенных в канале.</returns>
		/// <exception cref="SettingsException"></exception>
        private string GetCertNumber(string certificateProp = null)
		{
			// For example, with CertNumber "A;B": no argument gives "A", "B" gives "B", and "C"
			// throws. A blank setting throws before the argument is looked at.
			string certNumber = Channel.Settings.CertNumber;
			if (string.IsNullOrWhiteSpace(certNumber)) throw new SettingsException("В настройках канала не указан серийный номер сертификата ЭЦП.", "SMEV.CERT_NUMBER");
			if (certificateProp != null && !certNumber.Split(';').Contains(certificateProp)) throw new ChannelSettingsException($"Указанный сертификат {certificateProp} не найден в настройках канала", "SMEV3CONS.CERT_NUMBER");

			return certificateProp ?? certNumber.Split(';')[0];
		}

		/// <summary>
		/// Returns false for blank or unparsable XML instead of throwing, so callers treat such a
		/// reply as having no Fault.
		/// </summary>
		private bool TryLoadSoapEnvelope(string xml, out SoapEnvelope soap)
		{
			soap = null;
			if (string.IsNullOrWhiteSpace(xml)) return false;
			using (StringReader sr = new StringReader(xml))
			{
				SoapEnvelope result = new SoapEnvelope();
				try
				{
					result.Load(sr);
					soap = result;
					return true;
				}
				catch { return false; }
			}
		}

        /// <summary>
		/// Подписывает SOAP сообщение для СМЭВ.
		/// </summary>
		/// <param name="soapMessage">SOAP сообщение, которое нужно подписать.</param>
        /// <param name="certificateProp">Серийный номер сертификата ЭЦП.</param>
		/// <returns>Подписанное SOAP сообщение.</returns>
		/// <exception cref="InvalidOperationException"></exception>
        private string SignSoapMessage(string soapMessage, string certificateProp = null)
		{
            // With the crypto service enabled, signing is remote and nothing local is touched. A
            // new client is opened for each call and closed if still open.
            if (Channel.Settings.CryptoServiceEnabled)
            {
                var cryptoClient = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
                cryptoClient.Open();
                try
                {
                    return cryptoClient.SignSmevMessage(GetCertNumber(certificateProp), soapMessage, false, "WINCRYPTO", "СМЭВ3");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
                }
                finally
                {
                    if (cryptoClient.State == System.ServiceModel.CommunicationState.Opened) cryptoClient.Close();
                }
            }

			// Local signing loads the certificate chosen by serial number, or the cached channel
			// default.
			X509Certificate2 certificate = GetCertificate(certificateProp);
			SmevCertificate smevCerts = new SmevCertificate
			{
				Autor = "http://smev.gosuslugi.ru/actors/smev",
				Certificate = certificate,
			};

			XmlDocument soapDocument = new();
			soapDocument.LoadXml(soapMessage);

            // Records the current thread under queue 0 so that Dispose can release that thread's
            // queue-0 signer.
            AddSigner(0);
			LogTrace($"Номер сертификата, используемый для подписи: {smevCerts.Certificate}");

            // подпись SOAP-запроса
            _ = SoapHeaderUtils.SignXmlSoapSmev3(soapDocument, smevCerts, true);

			// The request body is signed first. If a RoutingInformation element exists, it then
			// gets its own RoutingSignature in the same document.
			var routingNodeList = soapDocument.GetElementsByTagName("RoutingInformation", "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3");
			XmlNode routingNode = routingNodeList != null && routingNodeList.Count > 0 ? routingNodeList[0] : null;
			if (routingNode != null)
            {             
                // подпись RoutingInformation
                _ = SoapHeaderUtils.SignXmlSoapHeader(
                    soapDocument,
                    smevCerts,
                    "RoutingInformation",
                    "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3",
                    "RoutingSignature",
                    "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3",
                    true,
                    true,
                    true,
                    true
                );
			}


            // The signed document is returned as InnerXml, so the caller's string is replaced
            // rather than edited.
            return soapDocument.InnerXml;
		}

		/// <summary>
		/// Подписывает блок данных.
		/// </summary>
		/// <param name="data">Блок данных.</param>
		/// <param name="isAttachHash">Указывает следует ли включать подписанный закрытым ключом хэш-код в результат подписи.</param>
        /// <param name="certificateProp">Серийный номер сертификата ЭЦП.</param>
        /// <returns>Зашифрованный результат.</returns>
        public byte[] SignData(byte[] data, bool isAttachHash, string certificateProp = null)
		{
			// The remote path passes isAttachHash to the service, and a failure there becomes
			// InvalidOperationException with all inner messages.
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoClient = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoClient.Open();
				try
				{
					return cryptoClient.SignMessage(GetCertNumber(certificateProp), data, false, false, false, isAttachHash);
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
                {
					if (cryptoClient.State == System.ServiceModel.CommunicationState.Opened) cryptoClient.Close();
				}
			}

			// Queue 1 is the only queue used for data signing and hashing in this class. All
			// threads share one WinCryptoSignerData under this key.
			int qNum = 1;

			AddSigner(qNum);

			WinCryptoSignerData crypto;
			// The lock makes sure only one signer object is created for queue 1. Once it exists,
			// the certificateProp of later calls does not change which certificate it holds.
			lock (_signDataLock)
			{
				if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out crypto, qNum))
				{
					WinCryptoArgs args = new WinCryptoArgs
					{
						Certificate = GetCertificate(certificateProp),
						StoreLocation = StoreLocation.LocalMachine
					};

					crypto = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(new WinCryptoSignerData(args), qNum);
				}
			}

            // Signing is serialized on the signer's SyncRoot because the signing date and digest
            // are set on its shared Args.
            lock (crypto.SyncRoot)
            {
                using var requestContent = new MemoryStream(data);
                using var sig = new MemoryStream();
                using var ms = new MemoryStream();
                using var crstrm = new CryptoStream(ms, new ToBase64Transform(), CryptoStreamMode.Write);

                // With isAttachHash, GetHash's Base64 text is decoded so the raw digest can go
                // into the signature.
                crypto.Args.SigDate = DateTime.Now;
                if (isAttachHash) crypto.Args.MessageDigest = Convert.FromBase64String(Encoding.UTF8.GetString(GetHash(data)));

                crypto.Sign(requestContent, sig);

                // The date and digest are cleared after signing so that a later call without
                // isAttachHash does not reuse them.
                crypto.Args.SigDate = null;
                crypto.Args.MessageDigest = null;

                // The signature is passed through a Base64 transform, so the returned bytes are
                // Base64 text. Callers turn them into strings with Encoding.UTF8.
                sig.Position = 0;
                sig.CopyTo(crstrm);
                crstrm.FlushFinalBlock();

                return ms.ToArray();
            }
		}

		/// <summary>
		/// Рассчитывает хэш блока данных.
		/// </summary>
		/// <param name="data">Блок данных.</param>
		/// <returns>Хэш блока данных.</returns>
		public byte[] GetHash(byte[] data)
		{
			// The remote hash always uses the channel's default certificate number, because no
			// per-message number is passed.
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoClient = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoClient.Open();
				try
				{
					return cryptoClient.GetHash(GetCertNumber(), data, false);
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
				{
					if (cryptoClient.State == System.ServiceModel.CommunicationState.Opened) cryptoClient.Close();
				}
			}

			int qNum = 1;

			AddSigner(qNum);

            
            // Shares the queue-1 signer with SignData. If it does not exist yet, it is created
            // here with the channel default certificate.
            if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out WinCryptoSignerData crypto, qNum))
            {
                WinCryptoArgs args = new WinCryptoArgs
                {
                    Certificate = GetCertificate(null),
                    StoreLocation = StoreLocation.LocalMachine
                };

                crypto = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(new WinCryptoSignerData(args), qNum);
            }


            lock (crypto.SyncRoot)
            {
                using MemoryStream requestContent = new MemoryStream(data);
                using MemoryStream hash = new MemoryStream();
                // Hashing also holds the signer's SyncRoot. Callers read the result as UTF-8
                // Base64 text.
                crypto.Hash(requestContent, hash);

                return hash.ToArray();
            }
		}

        /// <summary>
        /// Возвращает сертификат по указанному серийному номеру.
        /// </summary>
        /// <param name="certificateProp">Серийный номер сертификата ЭЦП.</param>
        /// <returns>Сертификат по указанному серийному номеру.</returns>
        private X509Certificate2 GetCertificate(string certificateProp = null)
        {
            // An explicit serial number is validated against the channel list and then looked up
            // in the LocalMachine My store on every call, without caching.
            if (certificateProp != null)
            {
                string certNumber = GetCertNumber(certificateProp);
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                var findBySerial = store.Certificates.Find(X509FindType.FindBySerialNumber, certNumber, false);
                store.Close();

                if (findBySerial.Count == 0) throw new InvalidOperationException($"Указанный сертификат {certNumber} найден в настройках, но в хранилище {StoreName.My}/{StoreLocation.LocalMachine} не найден.");
                return findBySerial[0];
            }

            // Without an explicit number, the first serial in CertNumber found in the store wins
            // and is cached. For example, with "A;B" where only B is installed, B is used from
            // then on.
            if (_certificate != null) return _certificate;
            var numbersArr = Channel.Settings.CertNumber.Split(';');
            foreach (string number in numbersArr)
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                var findBySerial = store.Certificates.Find(X509FindType.FindBySerialNumber, number, false);
                store.Close();

                if (findBySerial.Count != 0)
                    return _certificate = findBySerial[0];
            }

            throw new InvalidOperationException(String.Format("Ни один из указанных сертификатов {0} в настройках канала в хранилище {1}/{2} не найден.", Channel.Settings.CertNumber, StoreName.My, StoreLocation.LocalMachine));
        }

		private bool GenerateGetResponseRequest(Message msg, string[] selector)
		{
			// Returns true when a response or timeout was handled. It returns false only when the
			// answer lacks either id, which tells the timer to wait the normal interval.
			DateTime dt = DateTime.UtcNow;

			// The poll carries the current UTC time in round-trip ("o") format and the timer's
			// selector.
			string responseXml = templates.GetResponseRequest(dt.ToString("o"), selector, Channel.Settings.NodeId);
			int? batonRespMsgLink = null;

			if (Channel.Settings.UnpReady && msg != null)
			{
				// A closed-environment request older than UnpErrorTimeout is given up. For
				// example, with a 1-hour timeout and a message dated three hours ago, a fault
				// response is delivered in its place.
				if (msg.Date != null && msg.Date < DateTime.Now.Subtract(Channel.Settings.UnpErrorTimeout))
				{
					// Слишком долго ждем ответ
					string faultXmlError = templates.FaultResponse("KS-R804", "Превышено время ожидания ответа по запросу статуса пакета от СМЭВ.");
					byte[] responseDataError = Encoding.UTF8.GetBytes(faultXmlError);
					// The fault is passed through the channel as if SMEV had answered. The message
					// that the channel produces from it is then sent to SMEV itself.
					batonRespMsgLink = SendMessageToChannel(msg, msg.Subject, responseDataError, faultXmlError,
						new NameValueCollection()
						{
				{ "Content-Type", @"text/xml; charset=UTF-8" }
						});
					if (batonRespMsgLink > 0)
					{
						Message respMsgSwitch = Channel.FindMessage(batonRespMsgLink.Value);
						if (respMsgSwitch != null)
						{
							SendMessageToSmev(respMsgSwitch, cancelToken);
							respMsgSwitch.Dispose();
						}
					}
					msg.RemoveProperty("senderIdentifier");
					msg.SetStatus("COMPLETED");
					Channel.SaveMessage(msg);
					// The waiting request is completed and its senderIdentifier removed, so later
					// ticks stop polling it.
					return true;
				}
				else
				{
					MessageProperty senderProp = msg.FindProperty("senderIdentifier");
					// For example, Subject X with senderIdentifier ABC123 inserts messageID="X"
					// senderIdentifier="ABC123". A missing property inserts UNKNOWN.
					responseXml = responseXml.Replace("{UNP_ID}", " messageID=\"" + msg.Subject + "\" senderIdentifier=\"" + (senderProp != null ? senderProp.Value : "UNKNOWN") + "\"");
				}
			}
			else responseXml = responseXml.Replace("{UNP_ID}", "");

            // Each poll is signed with the channel default certificate and sent with the
            // GetResponse SOAPAction.
            responseXml = SignSoapMessage(responseXml);
            byte[] responseData = Encoding.UTF8.GetBytes(responseXml);

            var doNewHeaders = new NameValueCollection(addHeaders);
			doNewHeaders.Add("SOAPAction", smev3Adapter.GetAction);

            if (Channel.IsTrace)
            {
                LogTrace(String.Format("[Get,Stamp,{0}] Отправляемые заголовки (дополнительные):{1}{2}",
                    dt.Ticks, Environment.NewLine, ToString(doNewHeaders)));
                LogTrace(String.Format("[Get,Stamp,{0}] Отправляемый запрос:{1}{2}",
                    dt.Ticks, Environment.NewLine, responseXml));
            }

            var respBin = smev3Adapter.SendBinMessage(responseData, Channel.Settings.Wsdl, ref doNewHeaders, cancelToken, out var respHeaders);
            var respXml = Encoding.UTF8.GetString(respBin);

            if (Channel.IsTrace)
            {
                LogTrace(String.Format("[Get,Stamp,{0}] Отправляемые заголовки:{1}{2}",
                    dt.Ticks, Environment.NewLine, ToString(doNewHeaders)));
                LogTrace(String.Format("[Get,Stamp,{0}] Полученные заголовки:{1}{2}",
                    dt.Ticks, Environment.NewLine, ToString(respHeaders)));
                LogTrace(String.Format("[Get,Stamp,{0}] Полученный ответ на запрос:{1}{2}",
                    dt.Ticks, Environment.NewLine, respXml));
            }
            // An empty answer is an error, which the timer handler reports.
            if (string.IsNullOrWhiteSpace(respXml)) throw new InvalidOperationException("Полученный ответ на отправленный запрос пустой.");
            // An sx-query-status header marks a special answer. Its message id comes from the
            // sx-query-messageId header, and a fresh GUID stands in as the id used for the
            // acknowledgement.
            bool isSxSpecial = respHeaders.AllKeys.Contains("sx-query-status");
            String respMessageIdOrBaton = isSxSpecial
                ? respHeaders.Get("sx-query-messageId")
                : ((Channel.Settings.UnpReady && msg != null) ? msg.Subject : templates.FindOriginalMessageId(respXml));
            string originalMessageId = isSxSpecial ? FtpAdapter.GenerateTimeBasedGuid().ToString()
                : Templates.FindMessageId(respXml);

            // An answer without both ids is treated as having no message.
            if (string.IsNullOrWhiteSpace(respMessageIdOrBaton) || string.IsNullOrWhiteSpace(originalMessageId)) return false;

            Message origMsg;
            using (IDataQuery dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken))
            {
                try
                {
                    // The original request is found through the newest COMPLETED or ERROR
                    // SendRequestResponse with this Subject, joined on its CorrLINK.
                    origMsg = DataQuery_SendRequestRequestWithResponse_TakeLast1_Query(dataQuery, respMessageIdOrBaton).SingleOrDefault().ToObj();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Ошибка поиска сообщения Name:\"SendRequestResponse\", Subject:\"{respMessageIdOrBaton}\", Direction:\"OUT\", Status: [COMPLETED,ERROR].", ex);
                }
            }
            bool needReceive = false;
            // An unmatched answer is still received when ReceiveAllEnabled is set. Otherwise,
            // unless it is a special answer, it ends here without acknowledgement and is only
            // logged.
            if (origMsg == null) needReceive = Channel.Settings.ReceiveAllEnabled;
            if (origMsg == null && !needReceive && !isSxSpecial)
            {
                // exceptions will be only logged
                throw new OnlyLogThisException($"Сообщение Name:\"SendRequestResponse\", Subject:\"{respMessageIdOrBaton}\", Direction:\"OUT\", Status: [COMPLETED,ERROR] не найдено.");
            }

            Message respMsg;
            using (IDataQuery dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken))
            {
                try
                {
                    // The newest GetResponseResponse already stored with this Subject shows
                    // whether the answer was received before.
                    respMsg = DataQuery_GetResponseResponse_TakeLast1(dataQuery, respMessageIdOrBaton).SingleOrDefault().ToObj();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(String.Format("Ошибка поиска ранее принятого сообщения Name:\"GetResponseResponse\", Subject:\"{0}\", Direction:\"OUT\".", respMessageIdOrBaton), ex);
                }
            }

            bool acknowledged = false;

            // Status details are read only for categories in IgnoreStatuses, because only those
            // are recorded on the original.
            string statusCategory = templates.FindStatusCategory(respXml);
            string statusDetails = null;

            bool isStatusIgnore = false;
            if (statusCategory != null && IgnoreStatuses.Contains(statusCategory))
            {
                isStatusIgnore = true;
                statusDetails = templates.FindStatusDetails(respXml);
            }

            if (Channel.IsTrace) LogTrace(String.Format("[Get,Stamp,{0}] Прием сообщения: needReceive={1}, statusCategory={2}, origMsg={3}, resMsg={4}, sxSpecial={5}",
                dt.Ticks, needReceive, statusCategory, origMsg, respMsg, isSxSpecial));

            // Unmatched answers that are received anyway go to the channel without a correlated
            // original and are acknowledged.
            if ((needReceive || (isSxSpecial && origMsg == null)) && !isStatusIgnore)
            {
                batonRespMsgLink = SendMessageToChannel(null, respMessageIdOrBaton, respBin, respXml, respHeaders);
                SmevAck(true, originalMessageId);
                acknowledged = true;
            }
            else if (!isStatusIgnore && (respMsg == null || respMsg.Status.IsCompleted || respMsg.Status.IsError || respMsg.Status.IsDraft))
            {
                // A matched answer is stored and passed on when no prior copy exists or the prior
                // one is completed, failed or a draft, and it is then acknowledged.
                batonRespMsgLink = SendMessageToChannel(origMsg, respMessageIdOrBaton, respBin, respXml, respHeaders);
                SmevAck(true, originalMessageId);
                acknowledged = true;
            }
            else if (isStatusIgnore || respMsg.Status.IsDelivered || respMsg.Status.IsDeleted)
            {
                // Interim statuses and answers already delivered or deleted are only acknowledged.
                // A prior copy in any other state gets neither storing nor acknowledgement.
                SmevAck(true, originalMessageId);
                acknowledged = true;
            }

            bool saveOrigMsg = false;
            // For example, a requestIsQueued answer adds a StatusCategory_<local time> property
            // holding the category, with the details as its comment.
            if (origMsg != null && isStatusIgnore)
            {
                origMsg.AddNewProperty(new MessageProperty
                {
                    Name = string.Format("StatusCategory_{0:o}", DateTime.Now),
                    Value = statusCategory,
                    Comment = statusDetails
                });
                saveOrigMsg = true;
            }

            // In closed-environment mode a real, acknowledged answer completes the original and
            // stops further polling for it.
            if (origMsg != null && Channel.Settings.UnpReady && acknowledged && !isStatusIgnore)
            {
                origMsg.RemoveProperty("senderIdentifier");
                origMsg.SetStatus("COMPLETED");
                saveOrigMsg = true;
            }

            if (saveOrigMsg)
            {
                Channel.SaveMessage(origMsg);
            }

            // A positive link from Channel.SendMessage is fetched and sent on to SMEV through
            // SendMessageToSmev.
            if (batonRespMsgLink > 0)
            {
                Message respMsgTransit = Channel.FindMessage(batonRespMsgLink.Value);
                if (respMsgTransit != null)
                {
                    SendMessageToSmev(respMsgTransit, cancelToken);
                    respMsgTransit.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Получает сообщения, отправленные шлюзу.
        /// </summary>
        /// <param name="dataQuery">Объект для запросов к базе данных.</param>
        /// <param name="subject">Уникальный идентификатор запроса (Subject).</param>
        /// <returns>Результат запроса к базе данных.</returns>
        private IQueryOver<DAO.Message> DataQuery_SendRequestRequest_TakeLast1(IDataQuery dataQuery, string subject)
        {
            // Finds the newest incoming SendRequestRequest of this channel with the given Subject.
            // It is used to keep generated ids unique.
            var query = dataQuery.Open<DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "IN")
                .And(m => m.Name == "SendRequestRequest")
                .And(m => m.Subject == subject)
                .OrderBy(m => m.LINK).Desc
                .Take(1);
            return query;
        }

        /// <summary>
        /// Получает ответное сообщение в канале.
        /// </summary>
        /// <param name="dataQuery">Объект для запросов к базе данных.</param>
        /// <param name="subject">Уникальный идентификатор запроса (Subject).</param>
        /// <returns>Результат запроса к базе данных.</returns>
        private IQueryOver<DAO.Message> DataQuery_SendRequestRequestWithResponse_TakeLast1(IDataQuery dataQuery, string subject)
        {
            // Selects the CorrLINK of the newest COMPLETED or ERROR outgoing SendRequestResponse
            // with the Subject, and then the message with that LINK.
            QueryOver<DAO.Message> sqlSendRequestResponse = QueryOver.Of<DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "SendRequestResponse")
                .And(m => m.Subject == subject)
                .AndRestrictionOn(m => m.Status.Value).IsIn(new object[] { "COMPLETED", "ERROR" })
                .Select(m => m.CorrLINK)
                .OrderBy(m => m.CorrLINK).Desc
                .Take(1);

            var query = dataQuery.Open<DAO.Message>()
                .WithSubquery.WhereProperty(m => m.LINK).In(sqlSendRequestResponse);
            return query;
        }

        /// <summary>
        /// Получает самое последнее сообщение в канале по присвоенному идентификатору сообщения.
        /// </summary>
        /// <param name="dataQuery">Объект для запросов к базе данных.</param>
        /// <param name="subject">Уникальный идентификатор запроса (Subject).</param>
        /// <returns>Результат запроса к базе данных.</returns>
        private IQueryable<DAO.Message> DataQuery_SendRequestRequestWithResponse_TakeLast1_Query(IDataQuery dataQuery, string subject)
        {
            var sqlSRQ = dataQuery.OpenQuery<DAO.Message>();
            var sqlRespRq = dataQuery.OpenQuery<DAO.Message>();

            // The LINQ form of the same lookup: it joins requests to their responses on CorrLINK,
            // filters the responses, orders by CorrLINK descending and keeps one.
            var query = (from msi in sqlSRQ
                         join msi2 in sqlRespRq on msi.LINK equals msi2.CorrLINK
                         orderby msi2.CorrLINK descending
                         where msi2.Channel == Channel.VirtAddress && msi2.Direction == "OUT" && msi2.Name == "SendRequestResponse"
                         && msi2.Subject == subject && (msi2.Status.Value == "COMPLETED" || msi2.Status.Value == "ERROR")
                         select msi).Take(1);

            return query;
        }

        /// <summary>
        /// Получает ответное сообщение по сообщению, полученному от шлюза.
        /// </summary>
        /// <param name="dataQuery">Объект для запросов к базе данных.</param>
        /// <param name="messageId">Идентификатор сообщения.</param>
        /// <returns>Результат запроса к базе данных.</returns>
        private IQueryOver<DAO.Message> DataQuery_GetResponseResponse_TakeLast1(IDataQuery dataQuery, string messageId)
        {
            // Finds the newest outgoing GetResponseResponse of this channel with the given
            // Subject.
            var query = dataQuery.Open<DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "GetResponseResponse")
                .And(m => m.Subject == messageId)
                .OrderBy(m => m.LINK).Desc
                .Take(1);
            return query;
        }

		private int? SendMessageToChannel(Message origMsg, string origMessageId, byte[] responseData, string responseText, NameValueCollection responseHeaders)
		{
            // Builds and stores the GetResponseResponse. It returns the channel send link only
            // when an original request exists, and null otherwise.
            Message respMsg = new Message();
            PrepareResponseMessage(respMsg, cancelToken);

			respMsg.Name = "GetResponseResponse";
			respMsg.Subject = origMessageId;
			if (origMsg != null)
			{
				respMsg.To = origMsg.From;
				respMsg.CorrLINK = origMsg.LINK;
				respMsg.CorrGUID = origMsg.GUID;
			}
			else
			{
				// Without an original request the message is addressed to its own From.
				respMsg.To = respMsg.From;
			}

            String saveNamespace = null;
            String saveNamespaceVersion = null;
            // The text is checked only after the message object is prepared, and nothing has been
            // saved yet at this point.
            if (string.IsNullOrWhiteSpace(responseText)) throw new MessageContentException($"Пустой контент сообщения.");
            if (channel.Settings.SaveNamespace)
            {
                (saveNamespace, saveNamespaceVersion) = XmlNamespaceHelper.ExtractNamespaceAndVersion(responseText, channel);
            }

            LogTraceSpecial(respMsg.GUID, $"Начало сохранения сообщения (RMS_MESSAGES) в СМЭВ [{respMsg}]");
            // The message is saved before the header properties are created with respMsg.LINK, and
            // saved again once they are added.
            Channel.SaveMessage(respMsg, cancelToken);
            LogTraceSpecial(respMsg.GUID, $"Конец сохранения сообщения (RMS_MESSAGES) в СМЭВ [{respMsg}]");

            foreach (string key in responseHeaders.AllKeys)
			{
				var prop = new MessageProperty(respMsg.LINK)
				{
					Name = "HttpHeader." + key,
					Value = responseHeaders[key]
				};
				respMsg.AddNewProperty(prop);
			}

            if (channel.Settings.SaveNamespace && !String.IsNullOrEmpty(saveNamespace))
            {
                respMsg.AddNewProperty(new MessageProperty(respMsg.LINK)
                {
                    Name = "NAMESPACE",
                    Format = saveNamespaceVersion,
                    Value = saveNamespace
                });
            }

            LogTraceSpecial(respMsg.GUID, $"Начало сохранения свойств (RMS_MESSAGE_PROPERTIES в кол-ве {respMsg.Properties.Length}) сообщения [{respMsg}] в СМЭВ");
            Channel.SaveMessage(respMsg, cancelToken);
            LogTraceSpecial(respMsg.GUID, $"Конец сохранения свойств (RMS_MESSAGE_PROPERTYS в кол-ве {respMsg.Properties.Length}) сообщения [{respMsg}] в СМЭВ");



            // проверяем тип ответа, обрабатываем MTOM
            MimeEntity responseEntity;
            using (var responseDataMem = new MemoryStream(responseData))
            {
                try
                {
                    // A missing or malformed Content-Type header marks the response ERROR, saves
                    // it and rethrows.
                    responseEntity = MimeEntity.Load(ContentType.Parse(responseHeaders["Content-Type"]), responseDataMem);
                }
                catch (Exception ex)
                {
                    LogTraceSpecial(respMsg.GUID, $"Начало установки и сохранения сообщения [{respMsg}] со статусом ОШИБКА в СМЭВ");
                    respMsg.SetStatus("ERROR", ex.ToString());
                    Channel.SaveMessage(respMsg, cancelToken);
                    LogTraceSpecial(respMsg.GUID, $"Конец установки и сохранения сообщения [{respMsg}] со статусом ОШИБКА в СМЭВ");
                    throw;
                }
            }
            if (responseEntity is Multipart inMp && inMp.Count == 0)
            {
                throw new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseText);
            }
            MtomSoapEnvelop msoap = null;





            MimePart rootIn;
            using (MessageContent mcResponse = new MessageContent(respMsg.LINK))
            {
                try
                {
                    // получаем корневой контент
                    if (responseEntity is Multipart inMp2)
                    {
                        // For multipart answers the root part's text replaces responseText. It is
                        // saved as response.xml with the part's own content type and a comment
                        // naming the boundary and Content-ID.
                        rootIn = (MimePart)(inMp2).First();
                        using (StreamReader sr = new StreamReader(rootIn.Content.Open(), System.Text.Encoding.UTF8))
                        {
                            mcResponse.Value = new StringReader((responseText = sr.ReadToEnd()));
                        }

                        mcResponse.Name = "response.xml";
                        mcResponse.Type = rootIn.Headers[MimeKit.HeaderId.ContentType];
                        mcResponse.Length = responseText.Length;
                        mcResponse.Comment = string.Format("Файл MTOM из {0}\\{1}", responseEntity.ContentType.Boundary, rootIn.ContentId);
                    }
                    else
                    {
                        // A plain answer is saved whole, under the HTTP Content-Type.
                        mcResponse.Name = "response.xml";
                        mcResponse.Type = responseHeaders["Content-Type"];
                        mcResponse.Length = responseText.Length;
                        mcResponse.Value = new StringReader(responseText);
                    }
                }
                catch (Exception ex)
                {
                    LogTraceSpecial(respMsg.GUID, $"Начало установки статуса ОШИБКА для сообщения [{respMsg}] в СМЭВ");
                    respMsg.SetStatus("ERROR", ex.ToString());
                    LogTraceSpecial(respMsg.GUID, $"Конец установки статуса ОШИБКА для сообщения [{respMsg}] в СМЭВ");
                    LogTraceSpecial(respMsg.GUID, $"Начало сохраненеия сообщения [{respMsg}] с ОШИБКОЙ. в СМЭВ");
                    Channel.SaveMessage(respMsg, cancelToken);
                    LogTraceSpecial(respMsg.GUID, $"Конец сохраненеия сообщения [{respMsg}] с ОШИБКОЙ. в СМЭВ");
                    throw;
                }

                try
                {
                    // A SOAP root that cannot be parsed is reported but not thrown. msoap stays
                    // null, and both attachment steps below are skipped.
                    msoap = MtomSoapEnvelop.Parse(responseText, Channel.Settings.Smev3Version);
                    if (Channel.IsTrace) LogTrace(String.Format("Найден SOAP контент {0} сообщения {1}", mcResponse, respMsg));
                }
                catch (Exception ex)
                {
                    InvalidOperationException eex = new InvalidOperationException("Ошибка при разборе SOAP-заголовка MTOM сообщения.", ex);
                    Channel.SetError(eex.Wrap());
                    LogError(eex);
                }
                LogTraceSpecial(respMsg.GUID, $"Начало сохранения вложений (RMS_MESSAGE_CONTENTS) сообщения [{respMsg}] в СМЭВ");
                // The root content is saved even when parsing failed. The message is then reread
                // to include it.
                Channel.SaveMessageContent(mcResponse, cancelToken);
                LogTraceSpecial(respMsg.GUID, $"Конец сохранения вложений (RMS_MESSAGE_CONTENTS) сообщения [{respMsg}] в СМЭВ");
                if (Channel.IsTrace) LogTrace(String.Format("Сохранен контент {0} сообщения {1}", mcResponse, respMsg));

                LogTraceSpecial(respMsg.GUID, $"Начало RereadMessage [{respMsg}] в СМЭВ");
                Channel.RereadMessage(respMsg, cancelToken);
                LogTraceSpecial(respMsg.GUID, $"Конец RereadMessage [{respMsg}] в СМЭВ");
                if (Channel.IsTrace) LogTrace(String.Format("Перечитали сообщение {0}", respMsg));
            }
            if (Channel.IsTrace) LogTrace(String.Format("Количество вложений в MTOM {0}", msoap?.Attachments.Count ?? 0));

            if (msoap != null && responseEntity is Multipart inMp3)
            {
                // The MIME parts after the root are saved in order. A part's file name is the
                // declared attachment name, that name plus .sig when it matches the signature id,
                // or the raw Content-ID.
                for (int n = 1; n < inMp3.Count; n++)
                {
                    MimePart part = (MimePart)(inMp3)[n];
                    if (Channel.IsTrace) LogTrace(String.Format("Сохранение MTOM контента {0}", part.ContentId));
                    string fileName;
                    AttachmentContent attach = msoap.Attachments.SingleOrDefault(
                        v => v.ContentId == part.ContentId || v.SignContentId == part.ContentId);
                    if (attach != null) fileName = attach.ContentId == part.ContentId
                            ? attach.Name
                            : attach.Name + ".sig";
                    else fileName = part.ContentId;
                    try
                    {
                        // https://stackoverflow.com/questions/4894774/httpwebrequest-runs-out-of-memory-when-using-mimekit-library/6396880#6396880
                        byte[] data;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The transfer encoding is decoded into memory before saving, so
                            // SaveContent gets raw bytes.
                            part.Content.DecodeTo(ms);
                            ms.Position = 0;
                            data = ms.ToArray();
                        }
                        LogTraceSpecial(respMsg.GUID, "Начало сохранения контента в СМЭВ");
                        // MTOM parts are saved with the MIME boundary as their directory and
                        // marked as MTOM in the content comment.
                        SaveContent(respMsg.LINK, respMsg.Subject, data, data.Length,
                            responseEntity.ContentType.Boundary, fileName, true);
                        LogTraceSpecial(respMsg.GUID, "Конец сохранения контента в СМЭВ");
                    }
                    catch (Exception ex)
                    {
                        LogTraceSpecial(respMsg.GUID, "Начало установки статуса [ERROR] в СМЭВ");
                        respMsg.SetStatus("ERROR", ex.ToString());
                        LogTraceSpecial(respMsg.GUID, "Конец установки статуса [ERROR] в СМЭВ");

                        LogTraceSpecial(respMsg.GUID, "Начало сохранения сообщения с ошибкой [ERROR] в СМЭВ");
                        Channel.SaveMessage(respMsg, cancelToken);
                        LogTraceSpecial(respMsg.GUID, "Конец сохранения сообщения с ошибкой [ERROR] в СМЭВ");
                        throw;
                    }
                }
            }
            if (Channel.IsTrace) LogTrace(String.Format("Количество вложений на ФХ {0}", msoap?.FsAttachments.Count ?? 0));

            if (msoap != null && msoap.FsAttachments.Count > 0)
            {
                foreach (FSAttachment fsa in msoap.FsAttachments)
                {
                    if (Channel.IsTrace) LogTrace(String.Format("Загрузка с ФХ файла {0}", fsa.FileName));
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(channel.Settings.HttpS3Url))
                        {
                            // получение контента из S3 по url
							try
							{
								// The S3 key is "uuid/fileName". For example, uuid u1 and file
								// a.pdf give "u1/a.pdf". Credentials come from the attachment
								// description.
								string fileKey = fsa.Uuid + "/" + fsa.FileName;
								LogTrace($"Сформированный fileKey для загрузки с S3: " + fileKey);

								var downloadResult = downloadHttpS3Adapter.DownloadFile(fsa.UserName, fsa.Password, fsa.FileName, fileKey);
								SaveContent(respMsg.LINK, respMsg.Subject, downloadResult.FileContent, downloadResult.FileContent.Length, fsa.Uuid, fsa.FileName);
							}
							catch (Exception ex)
							{
								LogTrace($"Ошибка загрузки с ФХ [" + downloadHttpS3Adapter.Url + fsa.Uuid + "/" + fsa.FileName + "]");
								throw new Exception("Ошибка загрузки с ФХ", ex);
							}
						}
                        else
                        {
							// получение контента с FTP адаптера
							var downloadResult = downloadFtpAdapter.DownloadFile(fsa.Uuid, fsa.FileName, fsa.UserName, fsa.Password, cancelToken);
							// Without S3 the file is fetched over FTP from the attachment's uuid
							// directory and saved with that uuid as its directory.
							SaveContent(respMsg.LINK, respMsg.Subject, downloadResult.FileContent, downloadResult.FileContent.Length, fsa.Uuid, fsa.FileName);
						}
                    }
                    catch (Exception ex)
                    {
                        // Any download or save failure marks the response ERROR, saves it and
                        // rethrows, so the answer is not acknowledged.
                        respMsg.SetStatus("ERROR", ex.ToString());
                        Channel.SaveMessage(respMsg, cancelToken);
                        throw;
                    }
                }
            }

            int? sendedMessageLink = null;

            // отправка сообщения в исходную систему
            // в случае одностороннего режима только сохраняем полученный пакет в БД
            if (origMsg != null)
            {
                LogTraceSpecial(respMsg.GUID, "Начало отправки сообщения из СМЭВ и сохранения в БД");
                // With an original request the response is sent on through the channel, and its
                // resulting link is returned.
                sendedMessageLink = Channel.SendMessage(respMsg.LINK, cancelToken);
                LogTraceSpecial(respMsg.GUID, "Конец отправки сообщения из СМЭВ и сохранения в БД");
            }
            else
            {
                // Without one, the response is reloaded and completed in place with a note that no
                // matching SendRequestResponse was found.
                respMsg = Channel.FindMessage(respMsg.GetLinkAndDispose(), cancelToken);
                respMsg.SetStatus("COMPLETED", $"Сообщение Name:\"SendRequestResponse\", Subject:\"{origMessageId}\", Direction:\"OUT\", Status: [COMPLETED,ERROR] не найдено.");
                Channel.SaveMessage(respMsg, cancelToken);
            }
            return sendedMessageLink;
		}

		/// <summary>
        /// Формирует SOAP-сообщение "AckRequest".
        /// </summary>
        /// <param name="accepted">Если true, то выдается SOAP-сообщение RequestAccepted. Если false, то SOAP-сообщение ClientRejectResponse.</param>
		/// <param name="messageId">Идентификатор AckRequest присланного ответа (присылается со строковым идентификатором "uuid").</param>
        private void SmevAck(bool accepted, string messageId)
		{
			DateTime dt = DateTime.UtcNow;
			try
			{
				// The acknowledgement takes the id read from the answer, or the GUID for special
				// answers, and is signed like every other request.
				string requestXml = templates.AckRequest(accepted, messageId);
				requestXml = SignSoapMessage(requestXml);
				var doNewHeaders = new NameValueCollection(addHeaders);
				doNewHeaders.Add("SOAPAction", smev3Adapter.AckAction);

				if (Channel.IsTrace)
				{
					LogTrace(String.Format("[Ack,Stamp,{0}] Отправляемые заголовки (дополнительные):{1}{2}",
						dt.Ticks, Environment.NewLine, ToString(doNewHeaders)));
					LogTrace(String.Format("[Ack,Stamp,{0}] Отправляемый запрос:{1}{2}",
						dt.Ticks, Environment.NewLine, requestXml));
				}

				string respXml = smev3Adapter.SendMessage(requestXml, Channel.Settings.Wsdl, ref doNewHeaders, cancelToken, out var respHeaders);

				if (Channel.IsTrace)
				{
					LogTrace(String.Format("[Ack,Stamp,{0}] Отправляемые заголовки:{1}{2}",
						dt.Ticks, Environment.NewLine, ToString(doNewHeaders)));
					LogTrace(String.Format("[Ack,Stamp,{0}] Полученные заголовки:{1}{2}",
						dt.Ticks, Environment.NewLine, ToString(respHeaders)));
					LogTrace(String.Format("[Ack,Stamp,{0}] Полученный ответ на запрос:{1}{2}",
						dt.Ticks, Environment.NewLine, respXml));
				}
			}
			catch (Exception ex)
			{
				InvalidOperationException eex = new InvalidOperationException(
					String.Format("Ошибка при отправке в СМЭВ Ack сообщения (accepted=\"{0}\").", accepted), ex);
				// A failed acknowledgement is reported as a channel error but not thrown, so the
				// answer stays stored. It may then be received again on a later poll.
				Channel.SetError(eex.Wrap());
				if (Channel.IsTrace) LogTrace(eex.ToString());
			}
		}
        #region Other
        /// <summary>
        /// Сохраняет контент письма в сообщении с заданным идентификатором в шлюзе СМЭВ.
        /// </summary>
        /// <param name="messageLink">Ссылка сообщения, в котором сохраняется вложение.</param>
        /// <param name="messageSubject">Идентификатор сообщения, полученный от СМЭВ (Subject).</param>
        /// <param name="contentData">Контент вложения для сохранения в базу данных.</param>
        /// <param name="contentLength">Размер контента вложения.</param>
        /// <param name="dirName">Имя папки в которую сохраняется контент.</param>
        /// <param name="fileName">Имя файла контента.</param>
        /// <param name="isMtom">Sign if content is multipart.</param>
        /// <exception cref="ArgumentException" />
        /// <exception cref="ArgumentNullException" />
        /// <exception cref="MessageContentException" />
        /// <exception cref="InvalidOperationException" />
        /// <exception cref="OperationCanceledException" />
        /// <exception cref="IllegalLifetimeTransitionException" />
        private void SaveContent(int messageLink, string messageSubject, byte[] contentData, int contentLength, string dirName, string fileName, bool isMtom = false)
		{
			// получаем настройки для загрузки файла
			var settings = Channel.Settings;
			// Decides how one received file is stored. The whole file is stored unless unpacking
			// applies; zip entries are stored separately when unpacking is on, and both happen
			// when saving zips is also on.
			UploadClient uploadClient = null;
			UriBuilder uploadClientUrl = null;
			if (settings.ContentStorageType == StorageType.UploadService)
			{
				uploadClient = new UploadClient(settings.ContentStorageUrl)
				{
					ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection()
				};

				// Credentials are "login:password". The text after the first colon is the
				// password, and without a colon the password is empty.
				if (settings.ContentStorageUrlCreds.Length > 0)
				{
					var c = settings.ContentStorageUrlCreds.Split(':');
					uploadClient.Login(c[0], c.Length > 1 ? c[1] : "");
				}
				// Links for stored files point at UploadService.ashx/DownloadFile, appended to the
				// client's base path.
				uploadClientUrl = new UriBuilder(new Uri(uploadClient.Url));
				uploadClientUrl.Path = Path.Combine(uploadClientUrl.Path, "UploadService.ashx/DownloadFile");
			}

			// isZip is tested only when unpacking is enabled, because the || stops early. With
			// unpacking off it stays false, and the unpack block below is skipped.
			bool isZip = false;
			using (var ms = new MemoryStream(contentData))
			{
				// вложение сообщения
				if (settings.AttachmentUnpackEnabled == false || !(isZip = ZipFile.IsZipFile(ms, false)) || settings.AttachmentSaveZipEnabled == true)
				{
					ms.Position = 0;
					using (MessageContent mc = new MessageContent(messageLink))
					{
						// Storing in the database, or a file name matching any ignore mask, keeps
						// the bytes inline as Base64 instead of in the file system or upload
						// service.
						bool ignoreMaskStorage = (settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(fileName, settings.ContentStorageTypeIgnoreMask));
						string commentType = "Ссылка на файл";
						if (settings.ContentStorageType == StorageType.FileSystem && !ignoreMaskStorage)
						{
							string filePath = CombineStoragePath(Path.Combine(settings.ContentStorageDir, "IN"), messageSubject, dirName, fileName);
							try
							{
								FileAdapter.SaveFile(filePath, contentData);
							}
							catch (Exception ex)
							{
								throw new InvalidOperationException(string.Format("Ошибка сохранения контента в файл \"{0}\".", filePath), ex);
							}

							// The stored content is then only a .url shortcut text with zero
							// Length, and FileSize records the real size.
							mc.Name = string.Format("{0}.url", fileName);
							mc.Type = "text/plain";
							mc.FileSize = contentLength;
							mc.Length = 0;
							mc.Value = new StringReader(string.Format("[InternetShortcut]{0}URL=file://{1}", Environment.NewLine, filePath));
						}
						else if (settings.ContentStorageType == StorageType.Database | ignoreMaskStorage)
						{
							mc.Name = fileName;
							// Inline content stores the Base64 length as FileSize and the byte
							// count as Length.
							mc.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
							string base64String = Convert.ToBase64String(contentData);
							mc.FileSize = base64String.Length;
							mc.Length = contentLength;
							mc.Value = new StringReader(base64String);
							commentType = "Файл";
						}
						else if (settings.ContentStorageType == StorageType.UploadService)
						{
							// The MD5 checksum is computed first, and CalcMd5Hash rewinds the
							// stream so the upload reads the bytes from the start.
							var uploadResult = uploadClient.UploadFile("RMS",
								new UploadService.Client.DTO.UploadFileInfo
								{
									FileName = fileName,
									Checksum = CalcMd5Hash(ms),
									Size = contentLength,
								}, ms, false, true);

							uploadClientUrl.Query = $"fileLink={uploadResult}";

							mc.Name = string.Format("{0}.url", fileName);
							mc.Type = "text/plain";
							mc.FileSize = contentLength;
							mc.Length = 0;
							mc.Value = new StringReader(string.Format("[InternetShortcut]{0}URL={1}", Environment.NewLine, uploadClientUrl));
						}

						mc.Comment = string.Format("{0} {1} из {2}\\{3}", commentType, isMtom ? "MTOM" : "ФХ", dirName, fileName);
						Channel.SaveMessageContent(mc, cancelToken);
					}
				}

				// прием пакетированных файлов
				if (settings.AttachmentUnpackEnabled && isZip)
				{
					// The zip is read from the start again, since the detection or the whole-file
					// save moved the position.
					ms.Position = 0;
					// Entry names are read with the 866 code page, and UTF-8 is used where entries
					// flag it.
					using (var zipFile = ZipFile.Read(ms, new ReadOptions { Encoding = Encoding.GetEncoding(866) }))
					{
						zipFile.AlternateEncoding = Encoding.UTF8;
						zipFile.AlternateEncodingUsage = ZipOption.AsNecessary;

						foreach (ZipEntry entry in zipFile.Entries)
						{
							using (MessageContent mc = new MessageContent(messageLink))
							{
								using (MemoryStream mse = new MemoryStream())
								{
									entry.Extract(mse);
									mse.Position = 0;

									bool ignoreMaskStorage = (settings.ContentStorageType == StorageType.Database || CheckIgnoreMask(entry.FileName, settings.ContentStorageTypeIgnoreMask));
									string commentType = "Ссылка на файл";
									if (settings.ContentStorageType == StorageType.FileSystem && !ignoreMaskStorage)
									{
										string filePath = CombineStoragePath(Path.Combine(settings.ContentStorageDir, "IN"), messageSubject, dirName, fileName, entry.FileName);
										try
										{
											FileAdapter.SaveFile(filePath, mse);
										}
										catch (Exception ex)
										{
											throw new InvalidOperationException(string.Format("Ошибка сохранения контента в файл \"{0}\".", filePath), ex);
										}

										mc.Name = string.Format("{0}.url", entry.FileName);
										mc.Type = "text/plain";
										// UncompressedSize is cast to int, so it does not hold
										// entries of 2 GB or more.
										mc.FileSize = (int)entry.UncompressedSize;
										mc.Length = 0;
										mc.Value = new StringReader(string.Format("[InternetShortcut]{0}URL=file://{1}", Environment.NewLine, filePath));
									}
									else if (settings.ContentStorageType == StorageType.Database | ignoreMaskStorage)
									{
										mc.Name = entry.FileName;
										mc.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
										string base64String = Convert.ToBase64String(mse.ToArray());
										mc.FileSize = base64String.Length;
										mc.Length = (int)entry.UncompressedSize;
										mc.Value = new StringReader(base64String);
										commentType = "Файл";
									}
									else if (settings.ContentStorageType == StorageType.UploadService)
									{
										var uploadResult = uploadClient.UploadFile("RMS", new UploadService.Client.DTO.UploadFileInfo
										{
											FileName = entry.FileName,
											Checksum = CalcMd5Hash(mse),
											Size = entry.UncompressedSize,
										}, mse, false, true);

										uploadClientUrl.Query = $"fileLink={uploadResult}";

										mc.Name = string.Format("{0}.url", entry.FileName);
										mc.Type = "text/plain";
										mc.FileSize = (int)entry.UncompressedSize;
										mc.Length = 0;
										mc.Value = new StringReader(string.Format("[InternetShortcut]{0}URL={1}", Environment.NewLine, uploadClientUrl));
									}

									// Entry comments say FTP where the whole-file comment says ФХ
									// for the same non-MTOM case.
									mc.Comment = string.Format("{0} {1} из {2}\\{3}\\{4}", commentType, isMtom ? "MTOM" : "FTP", dirName, fileName, entry.FileName);
									Channel.SaveMessageContent(mc, cancelToken);
								}
							}
						}
					}
				}
			}
		}
        #endregion

		/// <summary>
		/// Returns the 32-character lowercase hex MD5 of the stream from its current position, then
		/// rewinds the stream to zero.
		/// </summary>
		public static string CalcMd5Hash(Stream stream)
		{
			var hash = new StringBuilder();
			using (MD5 md5Hash = MD5.Create())
			{
				foreach (byte b in md5Hash.ComputeHash(stream))
					hash.Append(b.ToString("x2"));
			}

			stream.Position = 0;
			return hash.ToString();
		}

		private static string CombineStoragePath(string baseDir, params string[] parts)
		{
			// Throws unless the combined path resolves inside baseDir. For example, a file name
			// "..\..\x" that leaves the storage root is rejected.
			string path = Path.Combine(new[] { baseDir }.Concat(parts).ToArray());
			// The separator is added so that a sibling such as D:\store2 does not pass as being
			// inside D:\store.
			string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(string.Format("Путь к файлу \"{0}\" выходит за пределы каталога хранения \"{1}\".", path, baseDir));
			return path;
		}

		private static bool CheckIgnoreMask(string value, string maskList)
		{
			// Masks are regular expressions separated by ';' and matched anywhere in the name, so
			// "\.xml$" matches a.xml. An empty list matches nothing.
			if (string.IsNullOrEmpty(maskList)) return false;
			string[] masks = maskList.Split(';');
			foreach (string mask in masks)
			{
				if (Regex.IsMatch(value, mask)) return true;
			}
			return false;
		}

		private static string ToString(NameValueCollection nv)
		{
			// Produces one "name: value" line per key for trace logs.
			StringBuilder sb = new StringBuilder();
			foreach (string key in nv)
			{
				if (sb.Length > 0) sb.AppendLine();
				sb.Append(key).Append(": ").Append(nv.Get(key));
			}
			return sb.ToString();
		}

        /// <summary>
        /// Формирует тело SOAP-сообщения DataStream и Http-заголовки.
        /// </summary>
        /// <param name="attachmentHeaders">Заголовки вложений.</param>
        /// <param name="requestXml">Тело SOAP-сообщения.</param>
        /// <param name="requestData">Данные запроса.</param>
        /// <param name="requestHeaders">Http-заголовки.</param>
		private void PrepareMtom(List<AttachmentHeader> attachmentHeaders, string requestXml, ref byte[] requestData, ref NameValueCollection requestHeaders)
		{
			// Builds a multipart/related XOP body: a root part holding the signed XML, one binary
			// part per attachment, and a closing boundary. CRLF separates the lines.
			string nl = "\r\n";

			// A new GUID-based boundary is used for each request, so each boundary is unique.
			string boundary = "=-" + Guid.NewGuid().ToString();
			string boundaryStart = "--" + boundary;

			StringBuilder sb = new StringBuilder();

			using (MemoryStream ms = new MemoryStream())
			{
				byte[] b = null;

				sb.Append(boundaryStart).Append(nl);
				sb.Append(@"Content-Type: application/xop+xml; charset=UTF-8; type=""text/xml""").Append(nl);
				sb.Append(@"Content-Transfer-Encoding: binary").Append(nl);
				// The root Content-ID must match the start parameter of the Content-Type header
				// added at the end.
				sb.Append(@"Content-ID: <root.message@cxf.apache.org>").Append(nl);
				sb.Append(nl);
				sb.Append(requestXml).Append(nl);

				ms.Write(b = Encoding.UTF8.GetBytes(sb.ToString()), 0, b.Length);

				sb.Clear();

				foreach (var aH in attachmentHeaders)
				{
					sb.Append(boundaryStart).Append(nl);
					sb.Append(@"Content-Type: application/octet-stream; name=").Append(aH.FileName).Append(nl);
					sb.Append(@"Content-Transfer-Encoding: binary").Append(nl);
					// Each part's Content-ID is the one the template received in the attachment
					// header, which is how the XML refers to the part.
					sb.Append(@"Content-ID: <").Append(aH.ContentId).Append(">").Append(nl);
					sb.Append(@"Content-Disposition: attachment; name=""").Append(aH.FileName).Append(@"""; filename=""").Append(aH.FileName).Append(@"""").Append(nl);
					sb.Append(nl);

					ms.Write(b = Encoding.UTF8.GetBytes(sb.ToString()), 0, b.Length);
					sb.Clear();

					ms.Write(aH.ContentObject, 0, aH.ContentObject.Length);
					ms.Write(b = Encoding.UTF8.GetBytes(nl), 0, b.Length);
				}

				// The final boundary ends with "--" and has no trailing CRLF.
				sb.Append(boundaryStart).Append(@"--");
				ms.Write(b = Encoding.UTF8.GetBytes(sb.ToString()), 0, b.Length);

				requestData = ms.ToArray();
			}

			// The headers are added to the per-request copy, next to its SOAPAction.
			requestHeaders.Add("Content-Type", string.Format(@"multipart/related; type=""application/xop+xml""; start=""<root.message@cxf.apache.org>""; start-info=""text/xml""; boundary=""{0}""", boundary));
			requestHeaders.Add("MIME-Version", "1.0");
		}

        /// <summary>
        /// Включает подпись канала при старте RMS или при инициализации класса (в конструкторе).
        /// </summary>
        private void EnableStaticSigner()
        {
            // The flag is static on SoapHeaderUtils, so setting it affects every processor in the
            // process.
            SoapHeaderUtils.IsEnabledStaticSigner = true;
        }

        /// <summary>
        /// Добавить подписчика для данного потока.
        /// </summary>
        /// <param name="qNum">Номер очереди подписи.</param>
        private void AddSigner(int qNum)
        {
            // Stores the calling thread's id under the queue number, keeping any existing value.
            // Numbers other than 0, 1 and 2 are ignored, and Dispose uses these ids.
            if (qNum == 0)      _threadSigners0.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (int i, bool b) => b);
            else if (qNum == 1) _threadSigners1.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (int i, bool b) => b);
            else if (qNum == 2) _threadSigners2.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (int i, bool b) => b);
        }

		private void LogTraceSpecial(string guid, string txt)
		{
			// Timing lines are written only when tracing and LogTimeMessage are both on, each
			// tagged with the message GUID.
			if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage)
				LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. {2}", guid, DateTime.Now, txt));
		}

		/// <summary>
		/// A timer that carries the selector its polls use, set once in InitTimers.
		/// </summary>
		private class ValueTimer : System.Timers.Timer
		{
            public string[] Selector;
		}

		/// <summary>
		/// Marks failures that the timer handler only logs and does not set as a channel error.
		/// </summary>
		private class OnlyLogThisException : Exception
		{
			public OnlyLogThisException(string message) : base(message)
			{
			}
		}

		#region IDisposable

		private bool disposed = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Repeated calls do nothing. The flag is set in finally, so a failed release is not
			// retried.
			if (disposed) return;
			try
			{
				// Each recorded thread id is passed, together with its queue number, to
				// FreeObjectIfNeed. Queues 0 and 2 use the WinCryptoSigner type and queue 1 uses
				// WinCryptoSignerData.
				foreach (var sg in _threadSigners0) ThreadedObject<WinCryptoSigner, int>.FreeObjectIfNeed(sg.Key, 0);
				foreach (var sg in _threadSigners1) ThreadedObject<WinCryptoSignerData, int>.FreeObjectIfNeed(sg.Key, 1);
				foreach (var sg in _threadSigners2) ThreadedObject<WinCryptoSigner, int>.FreeObjectIfNeed(sg.Key, 2);

				// Timers and adapters are stopped and disposed only on an explicit Dispose. The
				// finalizer releases the signer objects only.
				if (disposing)
				{
					OnCancel();
                    foreach (var timer in requestTimers) timer.Dispose();
					webAdapter.Dispose();
					uploadFtpAdapter.Dispose();
					downloadFtpAdapter.Dispose();
				}
			}
			finally
			{
				disposed = true;
			}
		}

		~MessageProcessor()
		{
            // Runs only when Dispose was not called, because Dispose suppresses finalization.
            Dispose(false);
        }

		#endregion

    }
}
