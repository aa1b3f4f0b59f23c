/*
 * Builds SMEV 3 SOAP messages by loading XML template files from a folder per SMEV version and
 * replacing {NAME} markers with values. Optional parts such as the signature, test flag, reference
 * id and attachment lists come from their own small templates, or become empty strings when
 * absent. Template text is cached per file path and re-read when the file's last write time
 * changes. Static and instance regex helpers pull the message id, original message id and status
 * fields out of response XML without parsing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Allabex.Smev3Consumer.Addin
{
	public class Templates
	{
		private string _templatesPath;
		private string _smevVersion;
		private string _soapNamespace;

		/// <summary>
		/// Key is the full template path; the value pairs the file's UTC last write time with the
		/// text read at that time.
		/// </summary>
		private readonly ConcurrentDictionary<string, KeyValuePair<DateTime, string>> _fileCacheByStamp =
			new ConcurrentDictionary<string, KeyValuePair<DateTime, string>>();

		public Templates(string templatesPath, string smevVersion, string soapNamespace)
		{
			_templatesPath = templatesPath;
			_smevVersion = smevVersion;
			_soapNamespace = soapNamespace;
		}

		/// <summary>
		/// Example: with path "T" and version "1.3", the name "AckRequest.xml" resolves to
		/// T/1.3/AckRequest.xml.
		/// </summary>
		private string ReadText(string templateName)
		{
			string templatePath = Path.Combine(_templatesPath, _smevVersion, templateName);
			return GetCachedText(templatePath);
		}

		private string GetCachedText(string templatePath)
		{
			// The time stamp is read on every call, so an edited template is picked up without a
			// restart; a missing file makes ReadAllText throw.
			DateTime lastWriteTime = File.GetLastWriteTimeUtc(templatePath);
			if (!_fileCacheByStamp.ContainsKey(templatePath))
				_fileCacheByStamp.TryAdd(templatePath,
					new KeyValuePair<DateTime, string>(lastWriteTime, File.ReadAllText(templatePath)));
			else if (!_fileCacheByStamp[templatePath].Key.Equals(lastWriteTime))
				_fileCacheByStamp[templatePath] =
					new KeyValuePair<DateTime, string>(lastWriteTime, File.ReadAllText(templatePath));

			return _fileCacheByStamp[templatePath].Value;
		}

		/// <summary>
		/// Заполняет и возвращает шаблон SendRequestRequest.xml
		/// </summary>
		/// <param name="messageId">Идентификатор сообщения (UUID)</param>
		/// <param name="referenceId">Ссылка на идентификатор сообщения (UUID)</param>
		/// <param name="contentXml">СМЭВ XML сообщения добавляемое в атрибут MessagePrimaryContent</param>
		/// <param name="personalSignature">Персональная подпись</param>
		/// <param name="test">Тестовое сообщение</param>
		public string SendRequestRequest(
			string messageId,
			string referenceId,
			string contentXml,
			string personalSignature,
			bool test,
			List<RefAttachmentHeader> refAttachments,
			List<AttachmentHeader> attachments,
			string routingBlock,
			string nodeId = null)
		{
			// Values are inserted as given, without XML escaping, and each Replace swaps every
			// occurrence of its marker. The inner templates for signature and reference id have
			// their own marker filled before they are inserted.
			StringBuilder xml = new StringBuilder(ReadText("SendRequestRequest.xml"))
				.Replace("{SOAP_VER}", _soapNamespace)
				.Replace("{SMEV3_VER}", _smevVersion)
				.Replace("{MESSAGE_ID}", messageId)
				.Replace("{MESSAGE_PRIMARY_CONTENT}", contentXml)
				.Replace("{PERSONAL_SIGNATURE}", string.IsNullOrWhiteSpace(personalSignature)
					? ""
					: ReadText("PERSONAL_SIGNATURE.xml").Replace("{PERSONAL_SIGNATURE}", personalSignature))
				.Replace("{TEST_MESSAGE}", test ? ReadText("TEST_MESSAGE.xml") : "")
				.Replace("{REFERENCE_MESSAGE_ID}", string.IsNullOrWhiteSpace(referenceId)
					? ""
					: ReadText("REFERENCE_MESSAGE_ID.xml").Replace("{REFERENCE_MESSAGE_ID}", referenceId))
				.Replace("{NodeID}", !string.IsNullOrEmpty(nodeId) ? $"<st:NodeID>{nodeId}</st:NodeID>" : "");

			// The routing marker is filled only for version 1.3; for other versions this method
			// leaves it untouched.
			if (_smevVersion == "1.3")
			{
				xml.Replace("{ROUTING_BLOCK}", string.IsNullOrWhiteSpace(routingBlock)
					? ""
					: GenerateRoutingBlock(routingBlock, messageId));
			}

			// Each reference attachment fills one header template. The wrapping list template is
			// used only when at least one header was built, so an empty list turns the marker into
			// an empty string.
			var refAttachmentsHeaders = new StringBuilder();
			foreach (var refAtt in refAttachments)
			{
				StringBuilder refAttHeader = new StringBuilder(ReadText("REF_ATTACHMENT_HEADER.xml"))
					.Replace("{FILE_UUID}", refAtt.FileUuid)
					.Replace("{FILE_HASH}", refAtt.FileHash)
					.Replace("{FILE_MIME}", refAtt.FileMime)
					.Replace("{FILE_SIGN}", refAtt.FileSign);
				refAttachmentsHeaders.Append(refAttHeader);
			}

			xml.Replace("{REF_ATTACHMENT_HEADER_LIST}",
				refAttachmentsHeaders.Length > 0
					? ReadText("REF_ATTACHMENT_HEADER_LIST.xml").Replace("{REF_ATTACHMENT_HEADER_LIST}",
						refAttachmentsHeaders.ToString())
					: "");


			// Each attachment adds both a header and a content entry with the same content id,
			// keeping the two lists in the same order.
			var attachmentHeaders = new StringBuilder();
			var attachmentContents = new StringBuilder();
			foreach (var att in attachments)
			{
				StringBuilder attHeader = new StringBuilder(ReadText("ATTACHMENT_HEADER.xml"))
					.Replace("{CONTENT_ID}", att.ContentId)
					.Replace("{MIME_TYPE}", att.MimeType)
					.Replace("{CONTENT_SIGN}", att.SignaturePkcs7);
				attachmentHeaders.Append(attHeader);

				attachmentContents.Append(ReadText("ATTACHMENT_CONTENT.xml").Replace("{CONTENT_ID}", att.ContentId));
			}

			xml.Replace("{ATTACHMENT_HEADER_LIST}",
					attachmentHeaders.Length > 0
						? ReadText("ATTACHMENT_HEADER_LIST.xml").Replace("{ATTACHMENT_HEADER_LIST}",
							attachmentHeaders.ToString())
						: "")
				.Replace("{ATTACHMENT_CONTENT_LIST}",
					attachmentContents.Length > 0
						? ReadText("ATTACHMENT_CONTENT_LIST.xml").Replace("{ATTACHMENT_CONTENT_LIST}",
							attachmentContents.ToString())
						: "");

			return xml.ToString();
		}


		/// <summary>
		/// Заполняет и возвращает шаблон GetResponseRequest.xml
		/// </summary>
		/// <param name="timestamp">Дата и время запроса</param>
		public string GetResponseRequest(string timestamp, string[] selector, string nodeId = null)
		{
			StringBuilder xml = new StringBuilder(ReadText("GetResponseRequest.xml"));

			xml.Replace("{SOAP_VER}", _soapNamespace)
				.Replace("{SMEV3_VER}", _smevVersion)
				.Replace("{TIMESTAMP}", timestamp);
			if (selector.Length == 2)
			{
				xml.Replace("{NamespaceURI}", $"<stb:NamespaceURI>{selector[0]}</stb:NamespaceURI>")
					.Replace("{RootElementLocalName}", $"<stb:RootElementLocalName>{selector[1]}</stb:RootElementLocalName>");
			}
			else
			{
				xml.Replace("{NamespaceURI}", "")
					.Replace("{RootElementLocalName}", "");
			}
			// The node id element is emitted only for a non-empty value; otherwise the marker is
			// removed.
			xml.Replace("{NodeID}", !string.IsNullOrEmpty(nodeId) ? $"<stb:NodeID>{nodeId}</stb:NodeID>" : "");

			return xml.ToString();
		}


		/// <summary>
		/// Заполняет и возвращает XML ошибки SOAP Fault
		/// </summary>
		/// <param name="code">Код ошибки</param>
		/// <param name="description">Описание ошибки</param>
		public string FaultResponse(string code, string description)
		{
			StringBuilder xml = new StringBuilder(ReadText("FaultResponse.xml"));

			xml.Replace("{SOAP_VER}", _soapNamespace)
				.Replace("{FAULT_CODE}", code)
				.Replace("{FAULT_STRING}", System.Security.SecurityElement.Escape(description));

			return xml.ToString();
		}

		/// <summary>
		/// The flag is written as lowercase "true" or "false" to match XML boolean text.
		/// </summary>
		public string AckRequest(bool accepted, string messageId)
		{
			StringBuilder xml = new StringBuilder(ReadText("AckRequest.xml"));
			xml.Replace("{SOAP_VER}", _soapNamespace)
				.Replace("{SMEV3_VER}", _smevVersion)
				.Replace("{ACCEPTED}", accepted ? "true" : "false")
				.Replace("{MESSAGE_ID}", messageId);
			return xml.ToString();
		}

		/// <summary>
		/// Finds the first MessageId element, with or without a namespace prefix, whose text is hex
		/// digits and dashes. The required '&lt;' or ':' before the name keeps OriginalMessageId
		/// from matching. Returns null when none is found.
		/// </summary>
		public static string FindMessageId(string xml)
		{
			Match m = Regex.Match(xml, @"[<:]MessageId>([0-9A-Fa-f-]+)<");
			return m.Success ? m.Groups[1].Value : null;
		}

		public string FindOriginalMessageId(string xml)
		{
			Match m = Regex.Match(xml, @"[<:]OriginalMessageId>([0-9A-Fa-f-]+)<");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// Matches only letters, digits and dashes, so a category containing other characters
		/// yields null.
		/// </summary>
		public string FindStatusCategory(string xml)
		{
			Match m = Regex.Match(xml, @"[<:]StatusCategory>([0-9A-Za-z-]+)<");
			return m.Success ? m.Groups[1].Value : null;
		}
		/// <summary>
		/// Takes all text up to the next '&lt;'; entities such as &amp;amp; are returned undecoded.
		/// </summary>
		public string FindStatusDetails(string xml)
		{
			Match m = Regex.Match(xml, @"[<:]StatusDetails>([^<]+)<");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// Wraps the caller's routing fragment, as given, with the message id in a 1.3 routing
		/// element. The signature element is left empty and the information block carries the fixed
		/// Id ROUTING_SIG_ID.
		/// </summary>
		private string GenerateRoutingBlock(string routingBlock, string messageId)
		{
			return $@"<ns2:Routing xmlns:ns2=""urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3"">
                <ns2:RoutingInformation xmlns:ns2=""urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3"" Id=""ROUTING_SIG_ID"">
                    <ns2:MessageID>{messageId}</ns2:MessageID>
                    {routingBlock}
                </ns2:RoutingInformation>
                <ns2:RoutingSignature></ns2:RoutingSignature>
              </ns2:Routing>";
		}
	}
}
