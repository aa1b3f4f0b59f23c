/*
 * Sends outgoing requests to SMEV 3 and polls SMEV for their answers, keeping every exchange as
 * channel messages. SendMessageToSmev gathers the referenced attachments (optionally signed,
 * zipped and hash-patched into XML), uploads them to FTP or packs them as MTOM parts, builds and
 * signs a SendRequestRequest, posts it and stores the reply as a SendRequestResponse correlated
 * with the request. Timers built in the constructor and started by StartRequestSmevMessages call
 * GenerateGetResponseRequest over and over. Each call posts a signed GetResponseRequest, finds the
 * stored request the answer belongs to, saves the answer and its attachments through
 * SendMessageToChannel and SaveContent, and acknowledges it with SmevAck. Signing goes either to a
 * remote crypto service or to local per-thread signer objects. The polling path relies on the
 * token that StartRequestSmevMessages stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Ionic.Zip;
using Ionic.Zlib;
using Allabex.Core.Smev;
using Allabex.Core.Smev.Utils;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Data;
using Allabex.RemoteMessaging.Lib;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.UploadService.Client;
using Allabex.UploadService.Client.DTO;
using Allabex.WinCrypto;
using Microsoft.Web.Services3;
using MimeKit;
using NHibernate;
using NHibernate.Criterion;
using Smev3Consumer.Addin.Adapters;
using DAO = Allabex.RemoteMessaging.DAO;

namespace Smev3Consumer.Addin
{
	/// <summary>
	/// Обработчик исходящих (на стороне СМЭВ) сообщений.
	/// </summary>
	public sealed class MessageProcessor : MessageReceiverBase<ServiceChannel>, IDisposable
	{

		#region Fields

		/// <summary>
		/// Prefix of message properties whose value points to a file to attach: a network share
		/// path, an http URL with optional credentials, or a local path. Anything after the prefix
		/// plus one separator character becomes the attachment name. For example
		/// "{REF_ATTACHMENT}_doc.xml" gives the name "doc.xml".
		/// </summary>
		private const string SmevMessageRefAttachementName = "{REF_ATTACHMENT}";
		/// <summary>
		/// Prefix of message properties whose value is the attachment text itself. It is turned
		/// into UTF-8 bytes and named the same way as with the file prefix.
		/// </summary>
		private const string SmevMessageRefAttachmentTextNamePP = "{REF_ATTACHMENT_TEXT}";

		/// <summary>
		/// Static, so every processor instance in the process takes turns generating time-based
		/// message ids.
		/// </summary>
		private static readonly object SemaphorGenUuid = new object();

		private IMessageService service;
		private Smev3Adapter smev3Adapter;
		private Templates templates;
		/// <summary>
		/// One timer for each selector times the configured thread count, all sharing
		/// requestTimer_Elapsed.
		/// </summary>
		private List<ValueTimer> requestTimers;
		/// <summary>
		/// Scan interval in milliseconds, kept so a timer that was switched to a 1 ms quick rescan
		/// can return to the normal pace.
		/// </summary>
		private double requestTimerInterval;
		/// <summary>
		/// Set by StartRequestSmevMessages and used by every polling, saving and acknowledging
		/// call. It stays null until the processor is started.
		/// </summary>
		private ReliableToken cancelToken;
		private bool started;
		private FtpAdapter uploadFtpAdapter;
		private FtpAdapter downloadFtpAdapter;
		public WebAdapter webAdapter;
		/// <summary>
		/// Extra HTTP headers parsed once from settings. Each request copies them into a new
		/// collection before adding SOAPAction, so this collection itself is never changed.
		/// </summary>
		private NameValueCollection addHeaders;
		/// <summary>
		/// Certificate cache filled by GetCertificate on first local signing.
		/// </summary>
		private X509Certificate2 _certificate;
		private bool disposed;

		/// <summary>
		/// Keys are ids of threads that used signer slot 0 (SOAP signing). Only the keys matter;
		/// Dispose walks them to free that slot's per-thread objects.
		/// </summary>
		private volatile ConcurrentDictionary<int, bool> _threadSigners0 = new ConcurrentDictionary<int, bool>();
		/// <summary>
		/// Same record for signer slot 1, which SignData, GetSignature and GetHash share.
		/// </summary>
		private volatile ConcurrentDictionary<int, bool> _threadSigners1 = new ConcurrentDictionary<int, bool>();

		#endregion



		#region Constructor

		/// <summary>
		/// The order matters: adapters and headers are set up before the static signer is enabled
		/// and the timers are built. InitTimers throws SettingsException on a malformed selector
		/// setting, so construction fails then. Only smev3Adapter is checked for null; service is
		/// dereferenced later, and at once when a web proxy is configured.
		/// </summary>
		public MessageProcessor(IMessageService service, ServiceChannel channel, Smev3Adapter smev3Adapter, Templates templates) : base(channel)
		{
			if (smev3Adapter == null) throw new ArgumentNullException("smev3Adapter");
			this.service = service;
			this.smev3Adapter = smev3Adapter;
			this.templates = templates;

			uploadFtpAdapter = new FtpAdapter(service, channel);
			// The progress handlers only write trace lines, and only when tracing is on and the
			// file size is known (greater than zero).
			uploadFtpAdapter.UploadProgress += (s, e) =>
			{
				if (Channel.IsTrace && e.FileSize > 0)
					LogTrace(string.Format("Загрузка на Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
			};
			downloadFtpAdapter = new FtpAdapter(service, channel);
			downloadFtpAdapter.DownloadProgress += (s, e) =>
			{
				if (Channel.IsTrace && e.FileSize > 0)
					LogTrace(string.Format("Загрузка с Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
			};
			webAdapter = new WebAdapter(channel);
			// A proxy is taken from the service-wide settings only when the channel asks for one.
			if (channel.Settings.UseWebProxy)
			{
				var svcInfo = service.GetInfo();
				var proxySettings = svcInfo.WebProxySettings;
				webAdapter.WebProxy = proxySettings.CreateWebProxy();
			}
			// The timeout is given in whole seconds, truncated from the TimeSpan; for example 90.7
			// s becomes 90.
			webAdapter.Timeout = (int)channel.Settings.HttpTimeout.TotalSeconds;
			webAdapter.Expect100Continue = channel.Settings.Expect100Continue;

			addHeaders = ParseHeaders();

			EnableStaticSigner();

			InitTimers(channel.Settings.ScanThreads, channel.Settings.ScanThreadsSelector);
		}


		/// <summary>
		/// Splits the Headers setting on backslashes. Even positions are keys and odd positions are
		/// their values. "A\1\B\2" gives A=1 and B=2. A setting with no backslash produces an empty
		/// collection, and a trailing key without a value is dropped. A value that follows an empty
		/// key is skipped, and a repeated key keeps its last value because the indexer replaces.
		/// </summary>
		private NameValueCollection ParseHeaders()
		{
			// парсинг заголовков (Ключ1\Значение1\Ключ2\Значение2...) для настроек
			NameValueCollection retHeaders = new NameValueCollection();
			string[] splittedHeaders = Channel.Settings.Headers.Split('\\');
			if (splittedHeaders.Length > 1)
			{
				string key = "";
				for (int i = 0; i < splittedHeaders.Length; i++)
				{
					if (i % 2 == 0)
						key = splittedHeaders[i];
					else
						if (!String.IsNullOrEmpty(key))
							retHeaders[key] = splittedHeaders[i] ?? "";
				}
			}
			return retHeaders;
		}

		#endregion



		#region Closed

		/// <summary>
		/// A timer that carries the selector later passed to the GetResponseRequest template, so
		/// each timer polls its own queue filter.
		/// </summary>
		private class ValueTimer : System.Timers.Timer
		{
			public string[] Selector;
		}

		#endregion



		#region Properties

		public bool IsStarted { get { return started; } }
		/// <summary>
		/// Splits the selector setting on ';' into items, and each item on '|'. Every item must be
		/// exactly "ALL" or two non-empty parts; otherwise SettingsException is thrown. An empty
		/// setting is also rejected, because it yields a single empty item. For example,
		/// "ALL;urn:x|Root" with threadCount 2 builds four timers, two for each selector.
		/// </summary>
		private void InitTimers(int threadCount, string scanThreadsSelector)
		{
			requestTimers = new List<ValueTimer>();
			var valAll = scanThreadsSelector.Split(';').Select(v => v.Split('|')).ToList();
			if (valAll.Any(s => (s.Length == 0 || (s.Length == 1 && !s[0].Equals("ALL")) || (s.Length == 2 && (String.IsNullOrEmpty(s[0]) || String.IsNullOrEmpty(s[1]))))))
				throw new SettingsException(String.Format("Неправильно указана настройка"), "SMEV3CONS.SCAN.THREADS.SELECTOR");
			if (valAll.Count == 0)
				valAll.Add(new string[] { "ALL" });
			for (int jj=0; jj<valAll.Count; jj++)
			{
				for (int i = 0; i < threadCount; i++)
				{
					// AutoReset is false, so each timer fires once per Start. requestTimer_Elapsed
					// restarts it in its finally block, which keeps runs of one timer from
					// overlapping.
					var requestTimer = new ValueTimer() { AutoReset = false, Selector = valAll[jj] };
					requestTimer.Elapsed += requestTimer_Elapsed;
					requestTimers.Add(requestTimer);
				}
			}
		}


		#endregion



		#region Methods

		/// <summary>
		/// Обрабатывается сообщение, полученное от этого обработчика через механизм вызова обратного вызова.
		/// Этот метод вызывается из метода <see cref="MessageReceiverBase{TChannel}.Receive"/> вызов которого происходит из метода другого обработчика <c>SendMessage</c>.
		/// </summary>
		/// <param name="msg">Полученное сообщение.</param>
		/// <param name="reliable">Токен отмены с визуализацией.</param>
		/// <returns></returns>
		public override Message ReceiveMessage(Message msg, ReliableToken reliable)
		{
			// Requests handed to this receiver by another handler go straight to SMEV, and the
			// stored SendRequestResponse (or null) is returned.
			return SendMessageToSmev(msg, reliable);
		}

		/// <summary>
		/// Отправить сообщение в СМЭВ.
		/// </summary>
		/// <param name="msg">Отправляемое сообщение.</param>
		/// <param name="reliable">Токен отмены с визуализацией.</param>
		/// <returns></returns>
		public Message SendMessageToSmev(Message msg, ReliableToken reliable)
		{
			// Both arguments are required. Any failure up to the HTTP reply marks msg ERROR and is
			// rethrown. A failure while building the response message is only logged, and null is
			// returned.
			if (msg == null) throw new ArgumentNullException("msg");
			if (reliable == null) throw new ArgumentNullException("reliable");

			string messageId;
			NameValueCollection httpResponseHeaders;
			string httpResponseText;
			bool isMtom;
			List<RefAttachmentHeader> attachmentHeadersFtp;
			List<AttachmentHeader> attachmentHeadersMtom;

			try
			{
				// Общая проверка отправляемого сообщения
				MessageValidator.CheckReceiveMessage(Channel.GetInfo(), msg);
				// A message with no content at all is rejected before any attachment work starts.
				if (!msg.Contents.Any()) throw new MessageException(String.Format("Отсутствует контент сообщения {0}.", msg));

				// Формирование заголовков
				isMtom = msg.Properties.Any(p => p.Name.Equals("{IS_MTOM}"));
				attachmentHeadersFtp = new List<RefAttachmentHeader>(); // вложения прямые
				attachmentHeadersMtom = new List<AttachmentHeader>(); // вложений MTOM
				// File references come first, then inline-text ones. The list can grow inside the
				// loop below, because signature entries are appended, and the loop rereads its
				// Count each pass, so the appended entries are processed too.
				var refFiles = msg.Properties.Where(p => p.Name.StartsWith(SmevMessageRefAttachementName)).ToList();
				refFiles.AddRange(msg.Properties.Where(p => p.Name.StartsWith(SmevMessageRefAttachmentTextNamePP)).ToList());

                if (refFiles.Count > 0)
				{
                    // With "{PACK_NAME}" set, all attachments go into one zip of that name and are
                    // uploaded once. "{SIGN_NAME}" is a '|' list of attachment names that each get
                    // a detached signature file.
                    string pak_name = "";
                    var pack_name_Prop = msg.FindProperty("{PACK_NAME}");
                    if (pack_name_Prop != null) pak_name = pack_name_Prop.Value;
                    string[] sign_names = null;
                    var signs_name_Prop = msg.FindProperty("{SIGN_NAME}");
                    if (signs_name_Prop != null)  sign_names = signs_name_Prop.Value.Split('|');
                    List<PlaceAttachType> lPAT = new List<PlaceAttachType>();
                    // Each '|' item has the form name\hashTag\mimeTag[\more...]. Items with fewer
                    // than three parts are skipped, and missing optional parts (indexes 3 to 7)
                    // become null.
                    var placesAttUpdatedInXml = msg.FindProperty("{PLACE_ATTACH_ATT_TO_XML}");
                    if (placesAttUpdatedInXml != null)
                    {
						foreach(string v in placesAttUpdatedInXml.Value.Split('|'))
                        {
                            // <PlaceAttachType>: <AttachmentName>\<PlaceHashTag>\<PlaceMimeTag>[\<HashAlgID>][\<ID_XmlPlaceSign>][\<Namespace>]
                            string[] pa_asString = v.Split('\\');
                            if (pa_asString.Length > 2)
                            	lPAT.Add(new PlaceAttachType( pa_asString[0], pa_asString[1], 
								pa_asString[2], 
								pa_asString.Length > 3 ? pa_asString[3] : null,
								pa_asString.Length > 4 ? pa_asString[4] : null,
								pa_asString.Length > 5 ? pa_asString[5] : null,
								pa_asString.Length > 6 ? pa_asString[6] : null,
								pa_asString.Length > 7 ? pa_asString[7] : null));
                        }
                    }

                    ZipFile emptyZip = null;
                    if (!String.IsNullOrEmpty(pak_name))
                    {
                        // Entry names are stored as UTF-8 only when needed, with IBM866 as the
                        // provisional encoding. BestSpeed trades archive size for packing time.
                        emptyZip = new ZipFile() { AlternateEncoding = Encoding.UTF8, ProvisionalAlternateEncoding = Encoding.GetEncoding(866), AlternateEncodingUsage = ZipOption.AsNecessary, CompressionLevel = CompressionLevel.BestSpeed };
                    }
					for (var fi=0; fi< refFiles.Count; fi++)
					{
						MessageProperty pp_refF = refFiles[fi];
					
                        NetworkCredential clientCredentials = null;
						string fileName = pp_refF.Value;
                        string xmlName = null;
                        byte[] origBinData = null;

                        // Share paths begin with two backslashes. Credentials are built only when
                        // "Share.Login" is non-blank; the password defaults to an empty string.
                        // Bytes are read now only when zipping; otherwise origBinData stays null
                        // and later steps read the path themselves.
                        if (pp_refF.Name.StartsWith(SmevMessageRefAttachementName) && fileName.StartsWith(@"\\"))
                        {
                            // из сетевого каталога
                            var login = msg.FindProperty("Share.Login");
                            var logPass = (login == null ? "" : login.Value);
                            var pass = msg.FindProperty("Share.Password");
                            var passValue = (pass == null ? "" : pass.Value);
                            if (!string.IsNullOrWhiteSpace(logPass)) clientCredentials = new NetworkCredential(logPass, passValue);
                            if (emptyZip != null)  origBinData = File.ReadAllBytes(fileName);
                            if (pp_refF.Name.Length > SmevMessageRefAttachementName.Length) xmlName = pp_refF.Name.Substring(SmevMessageRefAttachementName.Length + 1);
                        }
                        else if (pp_refF.Name.StartsWith(SmevMessageRefAttachementName) && fileName.StartsWith("http"))
                        {
                            // из http каталога
                            var arrFn = fileName.Split('|');
                            string fn = arrFn[0];
                            if (pp_refF.Name.Length > SmevMessageRefAttachementName.Length) xmlName = pp_refF.Name.Substring(SmevMessageRefAttachementName.Length + 1);
                            NetworkCredential httpCredentials = null;
                            if (arrFn.Length > 1) httpCredentials = new NetworkCredential(arrFn[1], (arrFn.Length > 2 ? arrFn[2] : ""));
                            origBinData = Channel.GetWebAdapter().DownloadBin(fn, null, null, out httpResponseHeaders, httpCredentials);
                            if (emptyZip == null) File.WriteAllBytes(fileName= Path.Combine(service.Config.TempDir, Path.GetRandomFileName()), origBinData);
                        }
                        else if (pp_refF.Name.StartsWith(SmevMessageRefAttachmentTextNamePP))
                        {
                            // из текста контента
                            if (pp_refF.Name.Length > SmevMessageRefAttachmentTextNamePP.Length) xmlName = pp_refF.Name.Substring(SmevMessageRefAttachmentTextNamePP.Length + 1);
                            string textFn = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            origBinData = Encoding.UTF8.GetBytes(fileName);
							if (emptyZip == null) File.WriteAllBytes(textFn, origBinData);
							fileName = textFn;
                        }
                        else if (pp_refF.Name.StartsWith(SmevMessageRefAttachementName))
                        {
                            if (pp_refF.Name.Length > SmevMessageRefAttachementName.Length) xmlName = pp_refF.Name.Substring(SmevMessageRefAttachementName.Length + 1);
                        }

						// подпись файла добавляется отдельным вложением с расширением .sig
						if (xmlName == null) xmlName = Path.GetFileName(fileName);
                        // The signature covers the bytes as they are before any hash/MIME patching
                        // below. It is written to a temp file and queued as a new reference named
                        // "<name>.sig", which a later pass uploads or zips like any other file.
                        if (sign_names != null && sign_names.Contains(xmlName))
                        {
                            string sigFileName = Path.Combine(service.Config.TempDir, Path.GetRandomFileName());
                            File.WriteAllBytes(sigFileName, SignData(origBinData ?? (origBinData = File.ReadAllBytes(fileName)), false));

							refFiles.Add(new MessageProperty() {
                                Name = string.Format("{0}_{1}", SmevMessageRefAttachementName, xmlName + ".sig"),
                                Value = sigFileName
                            });
                        }

                        PlaceAttachType pa;
                        // The computed hash text and MIME type are only stored on the matching
                        // entry here. The XML patching step can use them only for files that come
                        // later in refFiles.
                        if ((pa = PlaceAttachType.FirstByAttachmentName(lPAT, xmlName)) != null)
						{
							if (!string.IsNullOrEmpty(pa.PlaceHashTag))
                            {
								pa.Hash = Encoding.UTF8.GetString(GetHash(origBinData ?? (origBinData = File.ReadAllBytes(fileName))));
                            }
							if (!string.IsNullOrEmpty(pa.PlaceMimeTag))
                            	pa.Mime = MimeTypes.GetMimeType(xmlName);
                        }
						
						// {PLACE_ATTACH_ATT_TO_XML} - правка хэша и MIME в xml документе
						List<PlaceAttachType> lPATSigned = PlaceAttachType.GetListByXmlName(lPAT, xmlName);
						// Every entry whose target XML is this file gets its hash and MIME nodes
						// rewritten. The document is then saved back, so origBinData now holds the
						// edited XML, and that is what gets zipped or uploaded.
						if (lPATSigned.Count > 0)
						{
							XmlDocument xDoc = new XmlDocument();
							byte[] origBinDataXml = origBinData ?? (origBinData = File.ReadAllBytes(fileName));
                            using(MemoryStream ms = new MemoryStream(origBinDataXml))
							using(MemoryStream msRes = new MemoryStream())
							{
								xDoc.Load(ms);
								foreach(var placeAttachTypeItem in lPATSigned)
								{
									placeAttachTypeItem.ReplaceHashNode(xDoc);
									placeAttachTypeItem.ReplaceMimeNode(xDoc);
								}
								xDoc.Save(msRes);
								origBinData = msRes.ToArray();
							}
						}
                        if (emptyZip != null)
                        {
                            emptyZip.AddEntry(xmlName, origBinData ?? (origBinData = File.ReadAllBytes(fileName)));
                        }
                        // Without a zip, each file is uploaded in its own pass. With a zip, the
                        // upload waits for the final pass. For example, two references plus one
                        // appended .sig give three zip entries, and the archive is saved to
                        // TempDir as the pack name and uploaded once when fi is 2.
                        if (emptyZip == null || fi == refFiles.Count-1)
                        {
                            if (emptyZip != null && fi == refFiles.Count-1)
                            {
                                // Clearing the buffer makes the upload read the saved archive from
                                // disk instead of the last entry's bytes.
                                origBinData = null;
	                            emptyZip.Save(fileName= Path.Combine(service.Config.TempDir, xmlName = pak_name));
                            }
	                        // Загрузка
	                        if (!isMtom)
	                        {
	                            // На FTP
								var uploadResult = uploadFtpAdapter.UploadFile(fileName, clientCredentials, reliable, xmlName, origBinData);
								// For FTP references, the upload's directory becomes FileUuid. The
								// hash and signature bytes are turned into text with UTF-8, and
								// the MIME type comes from the uploaded file's extension.
								lock (attachmentHeadersFtp)
									attachmentHeadersFtp.Add(new RefAttachmentHeader
									{
										FileUuid = uploadResult.FtpDir,
										FileHash = Encoding.UTF8.GetString(uploadResult.FileHash),
										FileMime = MimeTypes.GetMimeType(uploadResult.FtpFilePath), // по расширению файла
										FileSign = Encoding.UTF8.GetString(uploadResult.FileSignature)
									});
							}
							else
							{
								// В MTOM
								var atH = new AttachmentHeader { ContentId = xmlName ?? Path.GetFileName(fileName) };
	 							// For MTOM, the whole file is held in memory as the part body and
	 							// signed on its own. The signature is kept as text in
	 							// SignaturePkcs7.
	 							using (var stream = origBinData==null ? FileAdapter.ReadFile(fileName) : new MemoryStream(origBinData))
								using (var ms = new MemoryStream())
								{
									stream.CopyTo(ms);
									ms.Position = 0;
									atH.ContentObject = ms.ToArray();
									atH.SignaturePkcs7 = Encoding.UTF8.GetString(SignData(atH.ContentObject, false));
								}
								atH.MimeType = MimeTypes.GetMimeType(atH.ContentId);
								lock (attachmentHeadersMtom)
									attachmentHeadersMtom.Add(atH); 
                            }
                        }
                    }
                }

				// Подготавливаем сообщение MessageId
				var msgIdProp = msg.FindProperty("MessageId");
				// A caller-supplied "MessageId" is used as is, with no uniqueness check.
				if (msgIdProp != null)
				{
					// идентификатор сообщения прислали через свойства сообщения - используем его
					messageId = msgIdProp.Value;
				}
				else
				{
					// генерируем GUID сообщения и проверяем, есть ли оно уже в БД - если есть - периодически генерим
					while (true)
					{
						// The 1 ms sleep inside the shared lock keeps the next caller in any
						// thread from generating in the same millisecond. The database check below
						// still loops until an id is found that no incoming SendRequestRequest on
						// this channel uses as its Subject.
						lock (SemaphorGenUuid)
						{
							// генерация с перекрытием - но метод под замком
							messageId = GuidGenerator.GenerateTimeBasedGuid().ToString();
							Thread.Sleep(1);
						}
						using (var dataQuery = Channel.MessageDataAdapter.OpenQuery(reliable))
						{
							var requestRequestQuery = DataQuery_SendRequestRequest_TakeLast1(dataQuery, messageId);
							if (requestRequestQuery.RowCount() == 0)
								break;
						}
					}
				}


				// Генерация запроса на отправку сообщения
				string requestXml;
				// "{TEST_MESSAGE}" is parsed as a boolean, and unparsable text counts as false.
				bool isTestMessage = false;
				var testProperty = msg.FindProperty("{TEST_MESSAGE}");
				if (testProperty != null)
					isTestMessage = Parser.ParseBool(testProperty.Value, false);
				string originalMessageId = "";
				var originalMessageIdProperty = msg.FindProperty("{REFERENCE_MESSAGE_ID}");
				if (originalMessageIdProperty != null)
					originalMessageId = originalMessageIdProperty.Value;
				MessageContentInfo primaryContentInfo = msg.GetContent("{MESSAGE_PRIMARY_CONTENT}");
				string primaryContentValue;
				// The primary content is required, and blank text is rejected so that an empty
				// business payload is never sent.
				using (var primaryContent = Channel.GetMessageContent(primaryContentInfo.LINK, reliable))
				{
					primaryContentValue = primaryContent.Value.ReadToEnd();
					if (string.IsNullOrWhiteSpace(primaryContentValue))
						throw new MessageContentException(string.Format("Пустой контент {0} сообщения {1}.", primaryContent, msg));
				}
                // The personal signature content is optional and is passed to the template as null
                // when absent.
                MessageContentInfo secondaryContentInfo = msg.FindContent("{PERSONAL_SIGNATURE}");
                string secondaryContentValue = null;
                if (secondaryContentInfo != null)
                {
                    using (var secondaryContent = Channel.GetMessageContent(secondaryContentInfo.LINK, reliable))
                    {
                        secondaryContentValue = secondaryContent.Value.ReadToEnd();
                    }
                }

				// Both attachment header lists reach the template; in a given call at most one of
				// them is filled, depending on the MTOM flag.
				requestXml = templates.SendRequestRequest(messageId, originalMessageId, primaryContentValue, secondaryContentValue, isTestMessage, attachmentHeadersFtp, attachmentHeadersMtom, Channel.Settings.NodeId);

                // Подписываем запрос
                requestXml = SignSoapMessage(requestXml);

                // Прописываем его в качестве первого контента сообщения и сохраняем как контент сообщения
                using (var requestContent = new MessageContent(msg.LINK))
                {
                    requestContent.Name = "request.xml";
                    requestContent.Type = "text/xml";
                    // Length is the character count of the signed XML, not its UTF-8 byte count.
                    requestContent.Length = requestXml.Length;
                    requestContent.Comment = "Отправляемое SOAP сообщение.";
                    requestContent.Value = new StringReader(requestXml);
                    Channel.SaveMessageContent(requestContent, reliable);
                }

                // Перечитываем сообщение, для получения ранее сохраненных контентов и свойст
                Channel.RereadMessage(msg, reliable);

                // В режиме работы УНП прописываем реквизиты для операции обновления статуса для экземпляра сообщения
				if (Channel.Settings.UnpReady)
				{
					// Takes the six characters after senderIdentifier=" (18 characters long). For
					// example, senderIdentifier="ab12cd" stores "ab12cd". If the marker is
					// missing, no property is added, and GenerateGetResponseRequest later falls
					// back to "UNKNOWN".
					int posBeg = primaryContentValue.IndexOf("senderIdentifier=\"", StringComparison.OrdinalIgnoreCase);
					if (posBeg > 0)
					{
						msg.AddNewProperty(new MessageProperty(msg.LINK)
						{
							Name = "senderIdentifier",
							Value = primaryContentValue.Substring(posBeg + 18, 6)
						});
					}
                }

                // Прописываем сообщению имя, тему и статус RECEIVING.
 				msg.Name = "SendRequestRequest";
				msg.Subject = messageId;
				msg.SetStatus("RECEIVING");
				Channel.SaveMessage(msg, reliable);

				// Отправка запроса в СМЭВ
				NameValueCollection headers = new NameValueCollection(this.addHeaders) {
					{ "SOAPAction", this.smev3Adapter.SendAction }
				};
				byte[] httpRequestData = null;
				// PrepareMtom builds the multipart body and adds its own Content-Type and
				// MIME-Version headers. Otherwise the body is the plain UTF-8 XML.
				if (isMtom)
					PrepareMtom(attachmentHeadersMtom, requestXml, ref httpRequestData, ref headers);
				else
					httpRequestData = Encoding.UTF8.GetBytes(requestXml);


				if (Channel.IsTrace)
				{
					LogTrace(string.Format("[Send,Link,{0}] Отправляемые заголовки (дополнительные):{1}{2}", msg.LINK, Environment.NewLine, ToString(headers)));
					LogTrace(string.Format("[Send,Link,{0}] Отправляемый запрос:{1}{2}", msg.LINK, Environment.NewLine, Encoding.UTF8.GetString(httpRequestData)));
				}

				// headers is passed by reference and is traced again afterwards, because the
				// adapter may change it.
				httpResponseText = Encoding.UTF8.GetString(smev3Adapter.SendBinMessage(httpRequestData, ref headers, reliable, out httpResponseHeaders));

				if (Channel.IsTrace)
				{
					LogTrace(string.Format("[Send,Link,{0}] Отправляемые заголовки:{1}{2}", msg.LINK, Environment.NewLine, ToString(headers)));
					LogTrace(string.Format("[Send,Link,{0}] Полученные заголовки:{1}{2}", msg.LINK, Environment.NewLine, ToString(httpResponseHeaders)));
					LogTrace(string.Format("[Send,Link,{0}] Полученный ответ на запрос:{1}{2}", msg.LINK, Environment.NewLine, httpResponseText));
				}

				// Удаляем исходный контент сообщения (может содержать персональные данные)
                var primaryContentInfo1 = msg.FindContent("{MESSAGE_PRIMARY_CONTENT}");
                if (primaryContentInfo1 != null)
				{
					try
					{
						Channel.DeleteMessageContent(primaryContentInfo1.LINK, reliable);
						// Перечиываем сообщение
						Channel.RereadMessage(msg, reliable);
					}
					catch (Exception delException)
					{
						LogError(delException);
					}
				}
                var secondaryContentInfo1 = msg.FindContent("{PERSONAL_SIGNATURE}");
                if (secondaryContentInfo1 != null)
                {

					try
					{
						Channel.DeleteMessageContent(secondaryContentInfo1.LINK, reliable);
						// Перечиываем сообщение
						Channel.RereadMessage(msg, reliable);
					}
					catch (Exception delException)
					{
						LogError(delException);
					}
                }

				// Отпарсиваем текст ответа в Soap XML и, при наличии, генерируем исключение
				SoapEnvelope responseSoap;
				// Only a reply that parses as a SOAP envelope is checked for a Fault. A reply that
				// is not SOAP is accepted as it is.
				if (TryLoadSoapEnvelope(httpResponseText, out responseSoap))
				{
					if (responseSoap.Fault != null)
						throw new InvalidOperationException(string.Format("При чтении ответного сообщения получена ошибка Fault: {0}", responseSoap.Fault.Message));
				}

				// Устанавливаем статус DELIVERED на "отправленное" сообщение (после его обработки оно перейдет в реальный статус) 
				if (Channel.IsTrace)
					LogTrace($"Начало установки статуса. Время [{DateTime.Now}], msgId: [{msg.GUID}]");
				// In UNP mode the status is WAITING, so the timers later poll for this message's
				// answer. Otherwise asynchronous messages end as DELIVERED and synchronous ones as
				// COMPLETED.
				msg.SetStatus(Channel.Settings.UnpReady ? "WAITING" : (msg.Async ? "DELIVERED" : "COMPLETED"));
				if (Channel.IsTrace)
					LogTrace($"Конец установки статуса. Время [{DateTime.Now}], msgId: [{msg.GUID}]");
			}
			catch (Exception e)
			{
				// The exception text is stored with the ERROR status. The finally block saves msg
				// whether the send succeeded or failed.
				msg.SetStatus("ERROR", e.ToString());
				throw;
			}
			finally
			{
				Channel.SaveMessage(msg, reliable);
			}


			// Подготовительные действия для создания ответа
			Message outMsg = new Message();
			try
			{
				// The response is built only after a successful send. Errors from here on are
				// reported to the channel and logged, and null is returned rather than rethrown.
				PrepareResponseMessage(outMsg, reliable);

				outMsg.To = msg.From;
				outMsg.Name = "SendRequestResponse";
				outMsg.Subject = messageId;

				// The first save gives outMsg a LINK, which the header properties below need.
				Channel.SaveMessage(outMsg, reliable);

				// Пишем сохраненные заголовки запроса в сообщение
				foreach (string key in httpResponseHeaders.AllKeys)
				{
					var prop = new MessageProperty(outMsg.LINK) { Name = "HttpHeader." + key, Value = httpResponseHeaders[key] };
					outMsg.AddNewProperty(prop);
				}

				Channel.SaveMessage(outMsg, reliable);

				try
				{
					// A validation failure marks the response ERROR but does not stop correlation
					// or storage.
					MessageValidator.CheckResponseMessage(Channel.GetInfo(), outMsg);
				}
				catch (Exception ex)
				{
					outMsg.SetStatus("ERROR", ex.ToString());
				}
				// Объединяем запрос и ответ на него - попытка это сделать выполняется в любом случае если идет отправка и получение ответа
				CorrelateMessages(msg, outMsg);

				Channel.SaveMessage(msg, reliable);
				Channel.SaveMessage(outMsg, reliable);
				using (var responseContent = new MessageContent(outMsg.LINK))
				{
					responseContent.Name = "response.xml";
					responseContent.Type = "text/xml"; // или "application/soap+xml"
					responseContent.Length = httpResponseText.Length;
					responseContent.Comment = "Полученное SOAP сообщение.";
					responseContent.Value = new StringReader(httpResponseText);
					Channel.SaveMessageContent(responseContent, reliable);
				}

				// A fresh copy is loaded from the channel because outMsg is disposed in the
				// finally block.
				return Channel.GetMessage(outMsg.LINK, reliable);
			}
			catch (Exception ex)
			{
				Channel.SetError(ex.Wrap());
				LogError(ex);

				return null;
			}
			finally
			{
				outMsg.Dispose();
			}
		}



		#region Observe

		public void StartRequestSmevMessages(TimeSpan scanInterval, ReliableToken token)
		{
			// A check outside the lock and again inside it means only the first call sets the
			// token and starts the timers. Later calls change neither the token nor the interval
			// until a cancellation resets started.
			if (started) return;
			lock (this) { if (started) return; started = true;

				cancelToken = token;
				// Cancelling the token stops all timers through OnCancel.
				cancelToken.Cancelled += (s, e) => { OnCancel(); };
				foreach (var requestTimer in requestTimers)
				{
					requestTimer.Interval = requestTimerInterval = scanInterval.TotalMilliseconds;
					requestTimer.Start();
				}
			}
		}

		/// <summary>
		/// Clearing started also stops a handler that is running right now from restarting its
		/// timer in its finally block.
		/// </summary>
		private void OnCancel()
		{
			foreach (var requestTimer in requestTimers)
			{
				requestTimer.Stop();
			}
			started = false;
		}

		/// <summary>
		/// In UNP mode, up to ScanPortion WAITING messages are fetched, and one GetResponseRequest
		/// is sent per message in parallel, limited to ScanThreads. Otherwise one
		/// GetResponseRequest with no message is sent. If it handled something, needQuick switches
		/// this timer to a 1 ms interval so the queue is drained quickly; UNP runs always return to
		/// the normal interval.
		/// </summary>
		void requestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			bool needQuick = false;
			IEnumerable<Message> lstForProcess = new List<Message>();
			var currTimer = (ValueTimer)sender;
			try
			{
                if (Channel.Settings.UnpReady)
				{
					var lstWaitingMessages = Channel.GetMessages("WAITING", null, Channel.MessageSettings.ScanPortion, cancelToken, out int totalCount);
					if (lstWaitingMessages.Count() != 0) lstForProcess = lstWaitingMessages;
				}
				if (Channel.Settings.UnpReady)
				{
					lstForProcess.AsParallel().WithDegreeOfParallelism(Channel.MessageSettings.ScanThreads)
						.ForAll(m => GenerateGetResponseRequest(m, currTimer.Selector));
				}
				else
					needQuick = GenerateGetResponseRequest(null, currTimer.Selector);
			}
			catch (Exception ex)
			{
				var myEx = new InvalidOperationException("Возникла ошибка в цикле обработки очереди сообщений СМЭВ.", ex);
				// OnlyLogThisException means an answer arrived for a request this channel does not
				// know. It is traced but not raised as a channel error.
				if (!(ex is OnlyLogThisException)) // нет сообщения - хорошо
					Channel.SetError(myEx.Wrap());
				if (Channel.IsTrace)
					LogTrace(myEx.ToString());
			}
			finally
			{
				if (started)
				{
					if (needQuick)
						currTimer.Interval = 1;
					else
						currTimer.Interval = requestTimerInterval;
					currTimer.Start();
				}
			}
		}

		/// <summary>
		/// Returns the configured certificate serial number, and throws SettingsException when it
		/// is blank.
		/// </summary>
		private string GetCertNumber()
		{
			var certNum = Channel.Settings.CertNumber;
			if (string.IsNullOrWhiteSpace(certNum))
				throw new SettingsException("В настройках канала не указан серийный номер сертификата ЭЦП.", "SMEV.CERT_NUMBER");
			return certNum;
		}

		/// <summary>
		/// Marker exception for situations that should be traced only, not reported as channel
		/// errors.
		/// </summary>
		private class OnlyLogThisException : Exception
		{
			public OnlyLogThisException(string message) : base(message) { }
		}

		#endregion



		/// <summary>
		/// Returns false for blank text or for any text that fails to load as a SOAP envelope, and
		/// never throws.
		/// </summary>
		bool TryLoadSoapEnvelope(string xml, out SoapEnvelope soap)
		{
			soap = null;
			if (string.IsNullOrWhiteSpace(xml)) return false;
			using (var re = new StringReader(xml))
			{
				try
				{
					var soapEnv = new SoapEnvelope();
					soapEnv.Load(re);
					soap = soapEnv;
					return true;
				}
				catch { return false; }
			}
		}

		string SignSoapMessage(string soapMessage)
		{
			// With the crypto service enabled, a WCF client is opened for each call and closed
			// only if it is still open. Any failure is rethrown as InvalidOperationException
			// carrying all inner messages.
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoSvc = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoSvc.Open();
				try
				{
					return cryptoSvc.SignSmevMessage(Channel.Settings.CertNumber, soapMessage, false, "WINCRYPTO", "СМЭВ3");
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
				{
					if (cryptoSvc.State == CommunicationState.Opened)
						cryptoSvc.Close();
				}
			}
			else
			{
				X509Certificate2 cert = GetCertificate();

				SmevCertificate smevCertificate = new SmevCertificate
				{
					Autor = "http://smev.gosuslugi.ru/actors/smev",
					Certificate = cert
				};

				XmlDocument soapXml = new XmlDocument();
				soapXml.LoadXml(soapMessage);
				// The thread is recorded in slot 0 before signing, so Dispose can later free the
				// signer object this thread uses.
				AddSigner(0);
				SoapHeaderUtils.SignXmlSoapSmev3(soapXml, smevCertificate, true, "");

				return soapXml.InnerXml;
			}
		}

		/// <summary>
		/// Returns the signature as Base64 ASCII bytes, which callers turn into text with UTF-8.
		/// The local signer object in slot 1 is created once per thread, from the LocalMachine
		/// certificate. Because the object is reused, the date and the sign mode are set again
		/// under its lock on every call.
		/// </summary>
		public byte[] SignData(byte[] data, bool isSignHash)
		{
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoSvc = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoSvc.Open();
				try
				{
					return cryptoSvc.SignMessage(Channel.Settings.CertNumber, data, false, isSignHash, false);
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
				{
					if (cryptoSvc.State == CommunicationState.Opened)
						cryptoSvc.Close();
				}
			}
			else
			{
				AddSigner(1);
				if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out var signerData, 1))
				{
					var args = new WinCryptoArgs
					{
						Certificate = GetCertificate(),
						StoreLocation = StoreLocation.LocalMachine
					};
					// For hash signing, the hash algorithm OID is taken from the certificate's
					// provider when the per-thread object is first created.
					if (isSignHash)
					{
						args.WhatSign = WinCryptoArgs.TypeSign.SIGN_HASH;
						WinCryptoApi.CRYPT_OID_INFO oidInfo = new WinCryptoApi.CRYPT_OID_INFO();
						new WinCryptoProvider(args.StoreLocation, args.Certificate).GetHashAlgorithm(ref oidInfo);
						args.HashAlgOid = oidInfo.pszOID;
					}
					signerData = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(new WinCryptoSignerData(args), 1);
				}
				lock (signerData.SyncRoot)
				{
					using (var msFrom = new MemoryStream(data))
					using (var msSign = new MemoryStream())
					using (var msTo = new MemoryStream())
					using (var cryptoStream = new CryptoStream(msTo, new ToBase64Transform(), CryptoStreamMode.Write))
					{
						signerData.Args.SigDate = DateTime.Now;
						signerData.Args.WhatSign = isSignHash ? WinCryptoArgs.TypeSign.SIGN_HASH : WinCryptoArgs.TypeSign.SIGN_DATA;
						signerData.Sign(msFrom, msSign);
						msSign.Position = 0;
						// The signed output passes through ToBase64Transform, and FlushFinalBlock
						// writes the final padded group before msTo is read.
						msSign.CopyTo(cryptoStream);
						cryptoStream.FlushFinalBlock();
						return msTo.ToArray();
					}
				}
			}
		}
		/// <summary>
		/// Like SignData, but it extracts only the signature from the signed output via
		/// GetSignature before the Base64 encoding. The remote service gets the same request with
		/// its last flag set instead.
		/// </summary>
		public byte[] GetSignature(byte[] data)
		{
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoSvc = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoSvc.Open();
				try
				{
					return cryptoSvc.SignMessage(Channel.Settings.CertNumber, data, false, false, true);
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
				{
					if (cryptoSvc.State == CommunicationState.Opened)
						cryptoSvc.Close();
				}
			}
			else
			{
				AddSigner(1);
				if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out var signerData, 1))
				{
					var args = new WinCryptoArgs
					{
						Certificate = GetCertificate(),
						StoreLocation = StoreLocation.LocalMachine
					};
					signerData = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(new WinCryptoSignerData(args), 1);
				}
				lock (signerData.SyncRoot)
				{
					using (var msFrom = new MemoryStream(data))
					using (var msSign = new MemoryStream())
					using (var msTo = new MemoryStream())
					using (var cryptoStream = new CryptoStream(msTo, new ToBase64Transform(), CryptoStreamMode.Write))
					{
						signerData.Args.SigDate = DateTime.Now;
						signerData.Args.WhatSign = WinCryptoArgs.TypeSign.SIGN_DATA;
						signerData.Sign(msFrom, msSign);
						msSign.Position = 0;
						using (var msSignature = new MemoryStream(signerData.GetSignature(msSign)))
							msSignature.CopyTo(cryptoStream);
						cryptoStream.FlushFinalBlock();
						return msTo.ToArray();
					}
				}
			}
		}
		/// <summary>
		/// Shares the per-thread slot 1 object with SignData and GetSignature, whichever of them
		/// creates it first. Locally, the hash bytes are written to msTo as Hash produces them,
		/// with no Base64 step.
		/// </summary>
		public byte[] GetHash(byte[] data)
		{
			if (Channel.Settings.CryptoServiceEnabled)
			{
				var cryptoSvc = new WcfCryptoServiceClient(Channel.Settings.CryptoServiceUrl);
				cryptoSvc.Open();
				try
				{
					return cryptoSvc.GetHash(Channel.Settings.CertNumber, data, false);
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Ошибка подписи сообщения: {ex.AllMessages()}");
				}
				finally
				{
					if (cryptoSvc.State == CommunicationState.Opened)
						cryptoSvc.Close();
				}
			}
			else
			{
				AddSigner(1);
				if (!ThreadedObject<WinCryptoSignerData, int>.TryGetObject(out var signerData, 1))
				{
					var args = new WinCryptoArgs
					{
						Certificate = GetCertificate(),
						StoreLocation = StoreLocation.LocalMachine
					};
					signerData = ThreadedObject<WinCryptoSignerData, int>.GetOrAddObject(new WinCryptoSignerData(args), 1);
				}
				lock (signerData.SyncRoot)
				{
					using (var msFrom = new MemoryStream(data))
					using (var msTo = new MemoryStream())
					{
						signerData.Hash(msFrom, msTo);
						return msTo.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Looks in LocalMachine\My by serial number and caches the first match. Because the
		/// validOnly flag is false, certificates that fail chain or date checks are matched as
		/// well. If nothing matches, InvalidOperationException is thrown.
		/// </summary>
		private X509Certificate2 GetCertificate()
		{
			if (_certificate != null)	// сертификат кэшируется, чтобы не выполнять поиск FindBySerialNumber при каждой подписи
			{
				return _certificate;
			}
			var certNum = Channel.Settings.CertNumber;
			if (string.IsNullOrWhiteSpace(certNum))
				throw new SettingsException("В настройках канала не указан серийный номер сертификата ЭЦП.", "SMEV3CONS.CERT_NUMBER");
			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.OpenExistingOnly);
			var cf = store.Certificates.Find(X509FindType.FindBySerialNumber, certNum, false);
			store.Close();
			if (cf.Count == 0)
				throw new InvalidOperationException(string.Format("Сертификат цифровой подписи СМЭВ [{0}] в хранилище {1}/{2} не найден.", certNum, StoreName.My, StoreLocation.LocalMachine));

			return _certificate = cf[0];
		}

		/// <summary>
		/// Returns true when an answer was handled or a UNP wait timed out, and false when the
		/// reply names no request or response id, meaning nothing was queued. The request timestamp
		/// is UTC in round-trip "o" format.
		/// </summary>
		private bool GenerateGetResponseRequest(Message msg, string[] selector)
		{
			DateTime stamp = DateTime.UtcNow;

			// Подготавливаем запрос на получение ответа
			string getResponseXml = templates.GetResponseRequest(stamp.ToString("o"), selector, Channel.Settings.NodeId);

			int? msgIdLink = null;

			if (Channel.Settings.UnpReady && msg != null)
			{
				// With a timeout of one hour, a WAITING message dated two hours ago takes this
				// path. A fault answer is built from the template and stored as its
				// GetResponseResponse, any message the channel returns is forwarded to SMEV, and
				// the waiting message is closed as COMPLETED.
				if (msg.Date.HasValue && msg.Date < DateTime.Now.Subtract(Channel.Settings.UnpErrorTimeout))
				{
					string faultStringTxt = "KS-R804";
					string faultText = "Превышено время ожидания ответа по запросу статуса пакета от СМЭВ.";

					string faultXml = templates.FaultResponse(faultStringTxt, faultText);
					byte[] faultData = Encoding.UTF8.GetBytes(faultXml);

					msgIdLink = SendMessageToChannel(msg, msg.Subject, faultData, faultXml, new NameValueCollection() { { "Content-Type", "text/xml; charset=UTF-8" } });
					if (msgIdLink != null && msgIdLink > 0)
					{
						var message = Channel.FindMessage(msgIdLink.Value);
						if (message != null)
						{
							SendMessageToSmev(message, cancelToken);
							message.Dispose();
						}
					}
					msg.RemoveProperty("senderIdentifier");
					msg.SetStatus("COMPLETED");
					Channel.SaveMessage(msg);
					return true;
				}
				var pSi = msg.FindProperty("senderIdentifier");
				// For example, Subject "abc" with senderIdentifier "ab12cd" becomes
				// messageID="abc" senderIdentifier="ab12cd" in the {UNP_ID} placeholder.
				getResponseXml = getResponseXml.Replace("{UNP_ID}", " messageID=\"" + msg.Subject + "\" senderIdentifier=\"" + (pSi != null ? pSi.Value : "UNKNOWN") + "\"");
			}
			else
				getResponseXml = getResponseXml.Replace("{UNP_ID}", "");
            // Подписываем запрос
            getResponseXml = SignSoapMessage(getResponseXml); // подписание

			// Отправляем запрос
			byte[] getResponseData = Encoding.UTF8.GetBytes(getResponseXml);
			var headers = new NameValueCollection(this.addHeaders) { { "SOAPAction", this.smev3Adapter.GetAction } };
			if (Channel.IsTrace)
			{
				LogTrace(string.Format("[Get,Stamp,{0}] Отправляемые заголовки (дополнительные):{1}{2}", stamp.Ticks, Environment.NewLine, ToString(headers)));
				LogTrace(string.Format("[Get,Stamp,{0}] Отправляемый запрос:{1}{2}", stamp.Ticks, Environment.NewLine, getResponseXml));
			}

			NameValueCollection headersInResponse;
			// Uses the token stored by StartRequestSmevMessages, so polling before the processor
			// is started has no token.
			byte[] responseData = smev3Adapter.SendBinMessage(getResponseData, ref headers, this.cancelToken, out headersInResponse);
			string responseText = Encoding.UTF8.GetString(responseData);

			if (Channel.IsTrace)
			{
				LogTrace(string.Format("[Get,Stamp,{0}] Отправляемые заголовки:{1}{2}", stamp.Ticks, Environment.NewLine, ToString(headers)));
				LogTrace(string.Format("[Get,Stamp,{0}] Полученные заголовки:{1}{2}", stamp.Ticks, Environment.NewLine, ToString(headersInResponse)));
				LogTrace(string.Format("[Get,Stamp,{0}] Полученный ответ на запрос:{1}{2}", stamp.Ticks, Environment.NewLine, responseText));
			}

			//Отпарсиваем ответ на запрос
			if (string.IsNullOrWhiteSpace(responseText))
				throw new InvalidOperationException("Полученный ответ на отправленный запрос пустой.");
			// In UNP mode the request id is the waiting message's Subject. Otherwise it is read
			// from the answer.
			string requestMessageId = Channel.Settings.UnpReady && msg != null ? msg.Subject : templates.FindOriginalMessageId(responseText);
			string responseId = templates.FindMessageID(responseText);
			if (string.IsNullOrWhiteSpace(requestMessageId) || string.IsNullOrWhiteSpace(responseId))
				return false;

			// Ищем в БД запрос на обработку сообщения, найденного по заданному Subject из ответного ответа SendResponseResponse
			// Запрос на отправку - это исходящее с параметрами name="SendRequestResponse" subject="requestMessageId" direction="OUT" status="COMPLETED" или "ERROR"
			Message outMessage;
			// Finds the request that a COMPLETED or ERROR SendRequestResponse with this subject is
			// correlated to. The newest one wins, and the result is null when there is none.
			using (var dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken))
			{
				IQueryable<DAO.Message> sendRequestResponseQuery;
				try
				{
					sendRequestResponseQuery = DataQuery_SendRequestRequestWithResponse_TakeLast1_Query(dataQuery, requestMessageId);
					outMessage = DomainObjectConverter.ToObj(sendRequestResponseQuery.SingleOrDefault());
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException(string.Format("Ошибка поиска сообщения Name:\"SendRequestResponse\", Subject:\"{0}\", Direction:\"OUT\", Status: [COMPLETED,ERROR].", requestMessageId), ex);
				}
			}

			bool processForAny = false;
            // processForAny becomes true only when no request was found and ReceiveAllEnabled is
            // set; when a request exists, the assignment never runs. No request and the setting
            // off means the answer is skipped with a trace-only exception, and no Ack is sent.
            if (outMessage == null && !(processForAny = Channel.Settings.ReceiveAllEnabled)) // у нас есть исходящий для проверки - разрешено по настройке для всех
                throw new OnlyLogThisException(string.Format("Сообщение Name:\"SendRequestResponse\", Subject:\"{0}\", Direction:\"OUT\", Status: [COMPLETED,ERROR] не найдено.", requestMessageId));

            // Ищем в БД ранее принятый ответ на запрос GetResponseResponse
            Message responseMsg;
            using (var dataQuery = Channel.MessageDataAdapter.OpenQuery(cancelToken))
			{
				try
				{
					var getResponseResponseQuery = DataQuery_GetResponseResponse_TakeLast1(dataQuery, requestMessageId);
					responseMsg = DomainObjectConverter.ToObj(getResponseResponseQuery.SingleOrDefault());
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException(string.Format("Ошибка поиска ранее принятого сообщения Name:\"GetResponseResponse\", Subject:\"{0}\", Direction:\"OUT\".", requestMessageId), ex);
				}
			}

			// Проверяем статус ранее принятого ответа на запрос GetResponseResponse.
			// Если он еще не обработан, то его надо обработать
			bool processed = false;
			// Uncorrelated answers are stored and acknowledged. With no earlier answer, or one in
			// COMPLETED, ERROR or DRAFT, a new correlated answer is stored and acknowledged. An
			// earlier answer in DELIVERED or DELETED is treated as a duplicate and only
			// acknowledged. Any other status leaves the answer unacknowledged.
			if (processForAny)
			{
                msgIdLink = SendMessageToChannel(null, requestMessageId, responseData, responseText, headersInResponse);
                SmevAck(true, responseId);
                processed = true;
            }
			else if (responseMsg == null || responseMsg.Status.IsCompleted || responseMsg.Status.IsError || responseMsg.Status.IsDraft)
			{
                msgIdLink = SendMessageToChannel(outMessage, requestMessageId, responseData, responseText, headersInResponse);
                SmevAck(true, responseId);
                processed = true;
			}
			else if (responseMsg.Status.IsDelivered || responseMsg.Status.IsDeleted)
			{
				SmevAck(true, responseId);
				processed = true;
			}
            // In UNP mode the request that was waiting for this answer is closed once the answer
            // is handled.
            if (Channel.Settings.UnpReady && processed && outMessage != null)
            {
                outMessage.RemoveProperty("senderIdentifier");
                outMessage.SetStatus("COMPLETED");
                Channel.SaveMessage(outMessage);
            }

			// If the channel returned a link when the answer was forwarded, the message it names
			// is sent straight on to SMEV.
			if (msgIdLink != null && msgIdLink > 0)
			{
				var message = Channel.FindMessage(msgIdLink.Value);
				if (message != null)
				{
					SendMessageToSmev(message, cancelToken);
					message.Dispose();
				}
			}

			return true;
		}

		#region Queries

        /// <summary>
        /// Newest incoming SendRequestRequest on this channel with the given subject. Used to tell
        /// whether a generated message id is already taken.
        /// </summary>
        private NHibernate.IQueryOver<DAO.Message> DataQuery_SendRequestRequest_TakeLast1(IDataQuery dataQuery, string subject)
        {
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
        /// Messages whose LINK equals the CorrLINK of the newest COMPLETED or ERROR outgoing
        /// SendRequestResponse with this subject.
        /// </summary>
        private NHibernate.IQueryOver<DAO.Message> DataQuery_SendRequestRequestWithResponse_TakeLast1(IDataQuery dataQuery, string subject)
        {
			var sub = QueryOver.Of<DAO.Message>()
				.Where(m => m.Channel == Channel.VirtAddress)
				.And(m => m.Direction == "OUT")
				.And(m => m.Name == "SendRequestResponse")
				.And(m => m.Subject == subject)
				.AndRestrictionOn(m => m.Status.Value).IsIn(new object[] { "COMPLETED", "ERROR" })
				.Select(m => m.CorrLINK)
				.OrderBy(m => m.CorrLINK).Desc
				.Take(1);
			var query = dataQuery.Open<DAO.Message>()
				.WithSubquery.WhereProperty(m => m.LINK).In(sub);
            return query;
        }

        /// <summary>
        /// The same lookup written as a LINQ join. The SendRequestResponse m1 is filtered, and the
        /// message m0 it correlates to is returned, newest CorrLINK first.
        /// </summary>
        private IQueryable<DAO.Message> DataQuery_SendRequestRequestWithResponse_TakeLast1_Query(IDataQuery dataQuery, string subject)
        {
            var query = (from m0 in dataQuery.OpenQuery<DAO.Message>()
                         join m1 in dataQuery.OpenQuery<DAO.Message>() on m0.LINK equals m1.CorrLINK
                         orderby m1.CorrLINK descending
                         where m1.Channel == Channel.VirtAddress && m1.Direction == "OUT" && m1.Name == "SendRequestResponse" && m1.Subject == subject
                             && (m1.Status.Value == "COMPLETED" || m1.Status.Value == "ERROR")
                         select m0)
                .Take(1);
            return query;
        }
        /// <summary>
        /// Newest outgoing GetResponseResponse on this channel with the given subject, used to
        /// detect answers that were already received.
        /// </summary>
        private NHibernate.IQueryOver<DAO.Message> DataQuery_GetResponseResponse_TakeLast1(IDataQuery dataQuery, string messageId)
        {
            var query = dataQuery.Open<DAO.Message>()
                .Where(m => m.Channel == Channel.VirtAddress)
                .And(m => m.Direction == "OUT")
                .And(m => m.Name == "GetResponseResponse")
                .And(m => m.Subject == messageId)
                .OrderBy(m => m.LINK).Desc
                .Take(1);
            return query;
        }


        #endregion



        #region UpsDownMsgToChannel

        /// <summary>
        /// Создание сообщения GetResponseResponse по полученному ответу СМЭВ и передача его по каналу.
        /// </summary>
        /// <returns>Идентификатор сообщения, созданного при передаче по каналу, или null.</returns>
        int? SendMessageToChannel(Message origMsg, string origMessageId, byte[] responseData, string responseText, NameValueCollection responseHeaders)
        {
            // Создаем новый экземпляр сообщения
            var msg = new Message();
            // The new message is prepared as an answer. With no original request, its To is set to
            // its own From.
            PrepareResponseMessage(msg, cancelToken);

            // Наполняем его информацией на основе исходного сообщения
            msg.Name = "GetResponseResponse";
            msg.Subject = origMessageId;
            if (origMsg != null)
            {
                msg.To = origMsg.From;
                msg.CorrLINK = origMsg.LINK;
                msg.CorrGUID = origMsg.GUID;
            }
            else
            {
                msg.To = msg.From;
            }
            if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage)
				LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало сохранения сообщения (RMS_MESSAGES) в СМЭВ [{2}]", msg.GUID, DateTime.Now, msg));
	        // This first save gives the message a LINK before the header properties and contents
	        // are attached.
	        Channel.SaveMessage(msg, cancelToken);

            if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage)
            {
				LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец сохранения сообщения (RMS_MESSAGES) в СМЭВ [{2}]", msg.GUID, DateTime.Now, msg));
			}
			
			// В сообщения добавляем HTTP заголовки для каждого заголовка HTTP запроса
			foreach (string key in responseHeaders.AllKeys)
            {
                var prop = new MessageProperty(msg.LINK) { Name = "HttpHeader." + key, Value = responseHeaders[key] };
                msg.AddNewProperty(prop);
            }
            if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage)
                LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало сохранения свойств (RMS_MESSAGE_PROPERTYS в кол-ве {2}) сообщения [{3}] в СМЭВ", msg.GUID, DateTime.Now, msg.Properties.Length, msg));
            Channel.SaveMessage(msg, cancelToken);
            if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage)
                LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец сохранения свойств (RMS_MESSAGE_PROPERTYS в кол-ве {2}) сообщения [{3}] в СМЭВ", msg.GUID, DateTime.Now, msg.Properties.Length, msg));

            // Проверяем, является ли полученный ответ (или Context в CDATA) в формате multipart (MTOM)
            MimeEntity part;
            try
            {
                // The reply is parsed as MIME using its own Content-Type header. A parse failure
                // marks the message ERROR, saves it and rethrows.
                using (var ms = new MemoryStream(responseData))
                    part = MimeEntity.Load(ContentType.Parse(responseHeaders["Content-Type"]), ms);
            }
            catch (Exception exp)
            {
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало установки и сохранения сообщения [{2}] с статусом ОШИБКА в СМЭВ", msg.GUID, DateTime.Now, msg));
	            msg.SetStatus("ERROR", exp.ToString());
                Channel.SaveMessage(msg, cancelToken);
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец установки и сохранения сообщения [{2}] с статусом ОШИБКА в СМЭВ", msg.GUID, DateTime.Now, msg));
	            throw;
            }


            // A multipart reply with no parts has no SOAP root and is rejected.
            if ((part is Multipart) && ((Multipart)part).Count == 0)
                throw new InvalidOperationException("Пустое MTOM сообщение:" + Environment.NewLine + responseText);

            // Если MTOM, включем оболочку
            MtomSoapEnvelop soap = null;

            // Создаем контент из первой части multipart или текста, полученного в HTTP ответе
            using (var content = new MessageContent(msg.LINK))
            {
                try
                {
                    // The first MIME part is the SOAP root. responseText is replaced with that
                    // part's text, so the parse below works on XML instead of the raw multipart
                    // body.
                    if (part is Multipart)
                    {
                        var mpart = (MimePart)((Multipart)part)[0];
                        using (var re = new StreamReader(mpart.ContentObject.Open(), Encoding.UTF8))
                            content.Value = new StringReader(responseText = re.ReadToEnd());
                        content.Name = "response.xml";
                        content.Type = mpart.Headers[HeaderId.ContentType];
                        content.Length = responseText.Length;
                        content.Comment = string.Format("Файл MTOM из {0}\\{1}", part.ContentType.Boundary, mpart.ContentId);
                    }
                    else
                    {
                        content.Name = "response.xml";
                        content.Type = responseHeaders["Content-Type"];
                        content.Length = responseText.Length;
                        content.Value = new StringReader(responseText);
                    }
                }
                catch (Exception exp)
                {
                    if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало установки статуса ОШИБКА для сообщения [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                    msg.SetStatus("ERROR", exp.ToString());
                    if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец установки статуса ОШИБКА для сообщения [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                    if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало сохраненеия сообщения [{2}] с ОШИБКОЙ. в СМЭВ", msg.GUID, DateTime.Now, msg)); 
                    Channel.SaveMessage(msg, cancelToken);
                    if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец сохраненеия сообщения [{2}] с ОШИБКОЙ. в СМЭВ", msg.GUID, DateTime.Now, msg));
                    throw;
                }

                // разбираем, разбираем контент
                try
                {
                    // A SOAP parse failure is only reported. soap stays null, so attachment
                    // extraction is skipped while the root content is still saved.
                    soap = MtomSoapEnvelop.Parse(responseText, Channel.Settings.Smev3Version);
                    if (Channel.IsTrace) LogTrace(string.Format("Найден SOAP контент {0} сообщения {1}", content, msg));
                }
                catch (Exception exp)
                {
                    Exception exp2 = new InvalidOperationException("Ошибка при разборе SOAP-заголовка MTOM сообщения.", exp);
                    Channel.SetError(exp2.Wrap());
                    LogError(exp2);
                }

                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало сохранения вложений (RMS_MESSAGE_CONTENTS) сообщения [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                Channel.SaveMessageContent(content, cancelToken);
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец сохранения вложений (RMS_MESSAGE_CONTENTS) сообщения [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                if (Channel.IsTrace) LogTrace(string.Format("Сохранен контент {0} сообщения {1}", content, msg));

                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало RereadMessage [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                // The reread picks up the saved root content before the attachments are added.
                Channel.RereadMessage(msg, cancelToken); // обновляем данные по контенту (или будем разбирать контент и искать в нем нужные данные)
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец RereadMessage [{2}] в СМЭВ", msg.GUID, DateTime.Now, msg));
                if (Channel.IsTrace) LogTrace(string.Format("Перечитали сообщение {0}", msg));
            }

            if (Channel.IsTrace) LogTrace(string.Format("Количество вложений в MTOM {0}", soap != null ? soap.Attachments.Count : 0));
            if (soap != null && soap.Attachments.Count > 0 && (part is Multipart))
            {
                // Parts after the root are matched to SOAP attachments by content id or signature
                // content id. Signature parts are named "<name>.sig", and unmatched parts keep
                // their content id as the name. More than one match makes SingleOrDefault throw,
                // which marks the message ERROR.
                for (int i = 1; i < ((Multipart)part).Count; i++)
                {
                    var mpart = (MimePart)((Multipart)part)[i];
                    if (Channel.IsTrace) LogTrace(string.Format("Сохранение MTOM контента {0}", mpart.ContentId));
                    var attach = soap.Attachments.SingleOrDefault(a => a.ContentId == mpart.ContentId || a.SignContentId == mpart.ContentId);
                    string fileName;
                    if (attach != null)
                        fileName = attach.ContentId == mpart.ContentId ? attach.Name : attach.Name + ".sig";
                    else
                        fileName = mpart.ContentId;
                    try
                    {
                        byte[] content2;
                        using (var msN = new MemoryStream())
                        {
                            // DecodeTo removes the part's transfer encoding, so the stored bytes
                            // are the original file.
                            mpart.ContentObject.DecodeTo(msN);
                            msN.Position = 0;
                            content2 = msN.ToArray();
                        }
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало сохранения контента в СМЭВ", msg.GUID, DateTime.Now));
                        SaveContent(msg.LINK, msg.Subject, content2, content2.Length, part.ContentType.Boundary, fileName, true);
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец сохранения контента в СМЭВ", msg.GUID, DateTime.Now));
                    }
                    catch (Exception exp)
                    {
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало  установки статуса [ERROR] в СМЭВ", msg.GUID, DateTime.Now));
                        msg.SetStatus("ERROR", exp.ToString());
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец  установки статуса [ERROR] в СМЭВ", msg.GUID, DateTime.Now));
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало  сохранения сообщения с ошибкой[ERROR] в СМЭВ", msg.GUID, DateTime.Now)); 
                        Channel.SaveMessage(msg, cancelToken);
                        if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец  сохранения сообщения с ошибкой[ERROR] в СМЭВ", msg.GUID, DateTime.Now));
                        throw;
                    }
                }
            }

            if (Channel.IsTrace) LogTrace(string.Format("Количество вложений на Ftp {0}", soap != null ? soap.FSAttachments.Count : 0));
            if (soap != null && soap.FSAttachments.Count > 0)
            {
                foreach (var attach in soap.FSAttachments)
                {
                    // Перебираем вложения и сохраняем в таблицы БД MessageContents
                    if (Channel.IsTrace) LogTrace(string.Format("Загрузка с Ftp файла {0}", attach.FileName));
                    try
                    {

                        // FTP attachments are downloaded with the credentials given in the SOAP
                        // body and stored with their uuid as the directory name.
                        var download = downloadFtpAdapter.DownloadFile(attach.Uuid, attach.FileName, attach.UserName, attach.Password, cancelToken);
                        SaveContent(msg.LINK, msg.Subject, download.FileContent, download.FileContent.Length, attach.Uuid, attach.FileName);
                    }
                    catch (Exception exp)
                    {
                        msg.SetStatus("ERROR", exp.ToString());
                        Channel.SaveMessage(msg, cancelToken);
                        throw;
                    }
                }
            }


            int? msgIdLink = null;
            // A correlated answer is forwarded through the channel, which returns a link. An
            // uncorrelated one is reloaded after DisposeGetLink, marked COMPLETED with a note that
            // its request was not found, and null is returned.
            if (origMsg != null)
            {
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Начало отправки сообщения из СМЭВ и сохранения в БД", msg.GUID, DateTime.Now));
                msgIdLink = Channel.SendMessage(msg.LINK, cancelToken);
                if (Channel.IsTrace && Channel.ChannelSettings.LogTimeMessage) LogTrace(String.Format("[LOG TIME MESSAGE GUID:({0})] Время [{1}]. Конец отправки сообщения из СМЭВ и сохранения в БД", msg.GUID, DateTime.Now));
            }
            else
            {
                var outMsg = Channel.FindMessage(msg.DisposeGetLink(), cancelToken);
                outMsg.SetStatus("COMPLETED", string.Format("Сообщение Name:\"SendRequestResponse\", Subject:\"{0}\", Direction:\"OUT\", Status: [COMPLETED,ERROR] не найдено.", origMessageId));
                Channel.SaveMessage(outMsg, cancelToken);
            }

            return msgIdLink;
        }

        /// <summary>
        /// Builds, signs and posts an Ack for the given SMEV message id. Any failure is reported to
        /// the channel and traced but never rethrown, so a failed Ack does not undo saving the
        /// answer.
        /// </summary>
        void SmevAck(bool accepted, string messageId)
        {
            DateTime stamp = DateTime.UtcNow;

            try
            {
                // Формируем запрос в xml и подписываем
                string ackXml = templates.AckRequest(accepted, messageId);
                ackXml = SignSoapMessage(ackXml);

                // Определяем заголовки
                var headers = new NameValueCollection(this.addHeaders) { { "SOAPAction", this.smev3Adapter.AckAction } };

                if (Channel.IsTrace)
                {
                    LogTrace(string.Format("[Ack,Stamp,{0}] Отправляемые заголовки (дополнительные):{1}{2}", stamp.Ticks, Environment.NewLine, ToString(headers)));
                    LogTrace(string.Format("[Ack,Stamp,{0}] Отправляемый запрос:{1}{2}", stamp.Ticks, Environment.NewLine, ackXml));
                }

                NameValueCollection responseHeaders;
                var response = smev3Adapter.SendMessage(ackXml, ref headers, this.cancelToken, out responseHeaders);

                if (Channel.IsTrace)
                {
                    LogTrace(string.Format("[Ack,Stamp,{0}] Отправляемые заголовки:{1}{2}", stamp.Ticks, Environment.NewLine, ToString(headers)));
                    LogTrace(string.Format("[Ack,Stamp,{0}] Полученные заголовки:{1}{2}", stamp.Ticks, Environment.NewLine, ToString(responseHeaders)));
                    LogTrace(string.Format("[Ack,Stamp,{0}] Полученный ответ на запрос:{1}{2}", stamp.Ticks, Environment.NewLine, response));
                }
            }
            catch (Exception ex)
            {
                var ex2 = new InvalidOperationException(string.Format("Ошибка при отправке в СМЭВ Ack сообщения (accepted=\"{0}\").", accepted), ex);
                Channel.SetError(ex2.Wrap());
                if (Channel.IsTrace)
                    LogTrace(ex2.ToString());
            }
        }

        #endregion



        /// <summary>
        /// Сохраняет контент сообщения.
        /// </summary>
        /// <param name="messageLink">Идентификатор сообщения.</param>
        /// <param name="messageSubject">Тема сообщения.</param>
        /// <param name="contentData">Данные контента.</param>
        /// <param name="contentLength">Размер исходного контента.</param>
        /// <param name="dirName">Имя каталога.</param>
        /// <param name="fileName">Имя файла.</param>
        /// <param name="isMtom">Признак вложения MTOM.</param>
        /// <remarks>
        /// На входе имеем имя файла и его контент - если определяем, что контент имеет формат zip,
        /// то загружаем его через ZipFile, и записываем постэлементно в каталог где и сам zip файл
        /// </remarks>
        void SaveContent(int messageLink, string messageSubject, byte[] contentData, int contentLength, string dirName, string fileName, bool isMtom = false)
        {
            // По типу заданному в настройках можем сохранять контент сообщения в контенте сообщения, в файле на диске или загрузить по URL
            var svcSettings = Channel.Settings;

            // An upload client is created only for upload-service storage. The credentials setting
            // has the form user:password; for "a:b:c" the login is "a" and the password "b".
            // Downloads point at UploadService.ashx/DownloadFile under the client's URL.
            UploadClient uploadClient = null;
            UriBuilder url = null;
            if (svcSettings.ContentStorageType == StorageType.UploadService)
            {
                uploadClient = new UploadClient(svcSettings.ContentStorageUrl) { ClientCertificates = new X509CertificateCollection() };
                if (svcSettings.ContentStorageUrlCreds.Length > 0)
                {
                    string[] cred = svcSettings.ContentStorageUrlCreds.Split(':');
                    uploadClient.Login(cred[0], ((cred.Length > 1) ? cred[1] : ""));
                }
                url = new UriBuilder(new Uri(uploadClient.Url));
                url.Path = Path.Combine(url.Path, "UploadService.ashx/DownloadFile");
            }
            bool isZipFile = false;
            // Zip detection runs only when unpacking is enabled and saving zips whole is disabled.
            // IsZipFile with false checks the archive structure without test-extracting entries.
            using (var ms = new MemoryStream(contentData))
                if (svcSettings.AttachmentUnpackEnabled && !svcSettings.AttachmentSaveZipEnabled)
                    isZipFile = Ionic.Zip.ZipFile.IsZipFile(ms, false);
            if (!isZipFile)
            {
                // Сохраняем как есть
                using (var content = new MessageContent(messageLink))
                {
                    // Database storage and names matching an ignore mask both store the bytes
                    // inside the message content.
                    bool ignore = svcSettings.ContentStorageType == StorageType.Database || CheckIgnoreMask(fileName, svcSettings.ContentStorageTypeIgnoreMask);
                    string comment = "Ссылка на файл";
                    // For file storage, the bytes go to
                    // ContentStorageDir\IN\subject\dirName\fileName, which CombineStoragePath
                    // keeps inside that root. The content becomes a ".url" internet shortcut;
                    // FileSize keeps the real size and Length is 0.
                    if (svcSettings.ContentStorageType == StorageType.FileSystem && !ignore)
                    {
                        // Сохраняем файл в каталог и создаем файл с расширением ".URL"
                        string filePath = CombineStoragePath(Path.Combine(svcSettings.ContentStorageDir, "IN"), messageSubject, dirName, fileName);
                        try
                        {
                            FileAdapter.SaveFile(filePath, contentData);
                        }
                        catch (Exception exp)
                        {
                            throw new InvalidOperationException($"Ошибка сохранения контента в файл \"{filePath}\".", exp);
                        }
                        content.Name = $"{fileName}.url";
                        content.Type = "text/plain";
                        content.FileSize = contentLength;
                        content.Length = 0;
                        content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL=file://{filePath}");
                    }
                    else if (svcSettings.ContentStorageType == StorageType.Database || ignore)
                    {
                        // Сохраняем файл в контент сообщения
                        content.Name = fileName;
                        content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
                        // FileSize is the Base64 length and Length the original length; for
                        // example, 3 bytes give 4 characters.
                        string contentDataB64 = Convert.ToBase64String(contentData);
                        content.FileSize = contentDataB64.Length;
                        content.Length = contentLength;
                        content.Value = new StringReader(contentDataB64);
                        comment = "Файл";
                    }
                    else if (svcSettings.ContentStorageType == StorageType.UploadService)
                    {
                        // The MD5 checksum and the upload each use their own stream. The returned
                        // id becomes the fileLink query of the shortcut URL.
                        string id = uploadClient.UploadFile("RMS", new UploadFileInfo()
                        {
                            FileName = fileName,
                            Checksum = CalcMd5Hash(new MemoryStream(contentData)),
                            Size = contentLength
                        }, new MemoryStream(contentData), false, true);
                        url.Query = string.Format("fileLink={0}", id);
                        content.Name = $"{fileName}.url";
                        content.Type = "text/plain";
                        content.FileSize = contentLength;
                        content.Length = 0;
                        content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL={url}");
                    }
                    content.Comment = string.Format("{0} {1} из {2}\\{3}", comment, isMtom ? "MTOM" : "FTP", dirName, fileName);
                    Channel.SaveMessageContent(content, cancelToken);
                }
            }
            // разбираем - если zip - по файлу и все сохраняем в каталоги где исходый архива
            if (svcSettings.AttachmentUnpackEnabled && isZipFile)
            {
                using (var ms = new MemoryStream(contentData))
                using (var zip = ZipFile.Read(ms, new ReadOptions() { Encoding = Encoding.GetEncoding(866) }))
                {
                    zip.AlternateEncoding = Encoding.UTF8;
                    zip.AlternateEncodingUsage = ZipOption.AsNecessary;
                    foreach (ZipEntry f in zip.Entries)
                    {
                        using (var content = new MessageContent(messageLink))
                        using (var fMem = new MemoryStream())
                        {
                            f.Extract(fMem);
                            fMem.Position = 0;
                            // The ignore mask is checked against the entry name here, not the
                            // archive name.
                            bool ignore = svcSettings.ContentStorageType == StorageType.Database || CheckIgnoreMask(f.FileName, svcSettings.ContentStorageTypeIgnoreMask);
                            string comment = "Ссылка на файл";
                            if (svcSettings.ContentStorageType == StorageType.FileSystem && !ignore)
                            {
                                // Сохраняем файл в каталог и создаем файл с расширением ".URL"
                                string filePath = CombineStoragePath(Path.Combine(svcSettings.ContentStorageDir, "IN"), messageSubject, dirName, fileName, f.FileName);
                                try
                                {
                                    FileAdapter.SaveFile(filePath, fMem);
                                }
                                catch (Exception exp)
                                {
                                    throw new InvalidOperationException($"Ошибка сохранения контента в файл \"{filePath}\".", exp);
                                }
                                content.Name = $"{f.FileName}.url";
                                content.Type = "text/plain";
                                content.FileSize = (int)f.UncompressedSize;
                                content.Length = 0;
                                content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL=file://{filePath}");
                            }
                            else if (svcSettings.ContentStorageType == StorageType.Database || ignore)
                            {
                                // Сохраняем файл в контент сообщения
                                content.Name = f.FileName;
                                content.Type = "application/octet-stream; Content-Transfer-Encoding=base64";
                                string contentDataB64 = Convert.ToBase64String(fMem.ToArray());
                                content.FileSize = contentDataB64.Length;
                                content.Length = (int)f.UncompressedSize;
                                content.Value = new StringReader(contentDataB64);
                                comment = "Файл";
                            }
                            else if (svcSettings.ContentStorageType == StorageType.UploadService)
                            {
                                string id = uploadClient.UploadFile("RMS", new UploadFileInfo()
                                {
                                    FileName = f.FileName,
                                    Checksum = CalcMd5Hash(fMem),
                                    Size = f.UncompressedSize
                                }, fMem, false, true);
                                url.Query = string.Format("fileLink={0}", id);
                                content.Name = $"{f.FileName}.url";
                                content.Type = "text/plain";
                                content.FileSize = (int)f.UncompressedSize;
                                content.Length = 0;
                                content.Value = new StringReader($"[InternetShortcut]{Environment.NewLine}URL={url}");
                            }
                            content.Comment = string.Format("{0} {1} из {2}\\{3}\\{4}", comment, isMtom ? "MTOM" : "FTP", dirName, fileName, f.FileName);
                            Channel.SaveMessageContent(content, cancelToken);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns the MD5 as 32 lowercase hex characters. It reads the stream to its end, then
        /// seeks back to 0, so the stream must be seekable.
        /// </summary>
        public static string CalcMd5Hash(Stream stream)
        {
            var hash = new StringBuilder();
            using (MD5 hashMd5 = MD5.Create())
            {
                byte[] md5Bytes = hashMd5.ComputeHash(stream);
                foreach (byte b in md5Bytes)
                    hash.Append(b.ToString("x2"));
            }
            stream.Position = 0;
            return hash.ToString();
        }

        /// <summary>
        /// Joins the parts under baseDir and throws unless the full result still lies inside it,
        /// compared case-insensitively. A part such as "..\..\x", or a rooted part that makes
        /// Path.Combine drop baseDir, ends up outside and is rejected.
        /// </summary>
        private static string CombineStoragePath(string baseDir, params string[] parts)
        {
            string path = Path.Combine(new[] { baseDir }.Concat(parts).ToArray());
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Путь к файлу контента \"{path}\" выходит за пределы каталога хранения \"{baseDir}\".");
            return path;
        }

        /// <summary>
        /// Masks are separated by ';' and read as regular expressions with unanchored matching, not
        /// as wildcards. A blank list ignores nothing. An empty item, such as one left by a
        /// trailing ';', matches every name.
        /// </summary>
        private static bool CheckIgnoreMask(string value, string maskList)
        {
            if (string.IsNullOrEmpty(maskList)) return false;
            string[] listMask = maskList.Split(';');
            foreach (string maskItem in listMask)
            {
                if (Regex.IsMatch(value, maskItem)) return true;
            }
            return false;
        }

        /// <summary>
        /// Formats headers as "key: value" lines. A key with several values shows them
        /// comma-joined, as NameValueCollection.Get returns them.
        /// </summary>
        static string ToString(NameValueCollection nv)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string key in nv)
            {
                if (builder.Length > 0)
                    builder.AppendLine();
                builder.Append(key).Append(": ").Append(nv.Get(key));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a multipart/related XOP body. First comes the signed SOAP XML as the root part,
        /// then each attachment as raw binary with CRLF after it, and last the closing boundary
        /// with "--". The boundary is "=-" plus a new GUID, so it does not collide with content.
        /// The header carries it without the leading "--" that the body lines use.
        /// </summary>
        private void PrepareMtom(List<AttachmentHeader> attachmentHeaders, string requestXml, ref byte[] requestData, ref NameValueCollection requestHeaders)
        {
            // {EOL} - конец строки (в протоколе MIME разделителем строк является последовательность CRLF)
            const string eol = "\r\n";
            // Формируем разделитель - произвольное значение как MTOM MIME
            string randomBoundary = string.Concat("=-", Guid.NewGuid());
            string boundary = "--" + randomBoundary;

            StringBuilder sb = new StringBuilder();
            using (var rMemoryStream = new MemoryStream())
            {
                byte[] tmpBuff = null;
                // Формируем XML представляемый в SOAP
                sb.Append(boundary).Append(eol);
                sb.Append("Content-Type: application/xop+xml; charset=UTF-8; type=\"text/xml\"").Append(eol);
                sb.Append("Content-Transfer-Encoding: binary").Append(eol);
                sb.Append("Content-ID: <root.message@cxf.apache.org>").Append(eol).Append(eol);
                sb.Append(requestXml).Append(eol);
                tmpBuff = Encoding.UTF8.GetBytes(sb.ToString());
                rMemoryStream.Write(tmpBuff, 0, tmpBuff.Length);
                sb.Clear();

                foreach (var attachmentHeader in attachmentHeaders)
                {
                    sb.Append(boundary).Append(eol);
                    sb.Append("Content-Type: application/octet-stream; name=").Append(attachmentHeader.ContentId).Append(eol);
                    sb.Append("Content-Transfer-Encoding: binary").Append(eol);
                    sb.Append("Content-ID: <").Append(attachmentHeader.ContentId).Append(">").Append(eol);
                    sb.Append("Content-Disposition: attachment; name=\"").Append(attachmentHeader.ContentId).Append("\"; filename=\"").Append(attachmentHeader.ContentId).Append("\"").Append(eol).Append(eol);
                    tmpBuff = Encoding.UTF8.GetBytes(sb.ToString());
                    rMemoryStream.Write(tmpBuff, 0, tmpBuff.Length);
                    sb.Clear();

                    rMemoryStream.Write(attachmentHeader.ContentObject, 0, attachmentHeader.ContentObject.Length);
                    tmpBuff = Encoding.UTF8.GetBytes(eol);
                    rMemoryStream.Write(tmpBuff, 0, tmpBuff.Length);
                }

                sb.Append(boundary).Append("--");
                tmpBuff = Encoding.UTF8.GetBytes(sb.ToString());
                rMemoryStream.Write(tmpBuff, 0, tmpBuff.Length);

                requestData = rMemoryStream.ToArray();
            }

            // Дополняем заголовки необходимыми полями
            requestHeaders.Add("Content-Type", string.Format("multipart/related; type=\"application/xop+xml\"; start=\"<root.message@cxf.apache.org>\"; start-info=\"text/xml\"; boundary=\"{0}\"", randomBoundary));
            requestHeaders.Add("MIME-Version", "1.0");
        }

        #region RefEnableStaticSigner

        /// <summary>
        /// Sets a static flag on SoapHeaderUtils, so it affects every user of that class in the
        /// process, not just this instance.
        /// </summary>
        private void EnableStaticSigner()
        {
            SoapHeaderUtils.IsEnabledStaticSigner = true;
        }

        #endregion

        /// <summary>
        /// Records the current thread id so that Dispose can free per-thread signer objects.
        /// The stored bool is never changed.
        /// </summary>
        private void AddSigner(int qNum)
        {
            // Slot 0 is used for SOAP signing and slot 1 for data signing and hashing. Other
            // values record nothing. AddOrUpdate keeps the existing entry when the thread is
            // already known.
            if (qNum == 0)
                _threadSigners0.AddOrUpdate (Thread.CurrentThread.ManagedThreadId, false, (i, b) => b);
            else if (qNum == 1)
                _threadSigners1.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, false, (i, b) => b);
        }

        #region IDisposable pattern

        public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Per-thread signer objects are freed for every recorded thread, also when called from the
		/// finalizer. Only an explicit Dispose stops and disposes the timers and adapters. disposed
		/// is set in finally, so a failure part-way through is not retried and later calls do
		/// nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposed) return;
			try
			{
				foreach (var item in _threadSigners0)
				{
					ThreadedObject<WinCryptoSigner, int>.FreeObjectIfNeed(item.Key, 0);
				}
				foreach (var item in _threadSigners1)
				{
					ThreadedObject<WinCryptoSignerData, int>.FreeObjectIfNeed(item.Key, 1);
				}

				if (disposing)
				{
					OnCancel();
					foreach (var requestTimer in requestTimers)
					{
						requestTimer.Dispose();
					}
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

		/// <summary>
		/// Frees the per-thread signer objects recorded by AddSigner without touching other
		/// managed members.
		/// </summary>
		~MessageProcessor()
		{
            Dispose(disposing: false);
		}

		#endregion

		#endregion

	}
}
