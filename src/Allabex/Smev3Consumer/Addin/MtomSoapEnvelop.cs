/*
 * Reads the SOAP envelope of an SMEV response and collects its attachment descriptions: one
 * AttachmentContent per AttachmentHeader and one FSAttachment per FSAttachment element, both
 * matched in the basic namespace of the given SMEV version.
 */
using System.Collections.Generic;
using System.Xml;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Сведения о вложениях ответа СМЭВ: MTOM-вложения (AttachmentHeader) и файлы в файловом
	/// хранилище (FSAttachment).
	/// </summary>
	public class MtomSoapEnvelop
	{
		private const string BasicNamespacePrefix = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/basic/";
		private const string XopNamespace = "http://www.w3.org/2004/08/xop/include";

		public List<AttachmentContent> Attachments { get; } = new List<AttachmentContent>();

		public List<FSAttachment> FsAttachments { get; } = new List<FSAttachment>();

		/// <summary>
		/// Разбирает SOAP-конверт (корневую часть MTOM-сообщения) версии СМЭВ smevVersion.
		/// </summary>
		public static MtomSoapEnvelop Parse(string xml, string smevVersion)
		{
			var doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(xml);

			// Example: smevVersion 1.2 gives the namespace ending in basic/1.2; a different
			// version finds no elements and leaves both lists empty.
			string basicNs = BasicNamespacePrefix + smevVersion;
			var nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("st", basicNs);
			nsmgr.AddNamespace("xop", XopNamespace);

			var result = new MtomSoapEnvelop();
			foreach (XmlElement header in doc.GetElementsByTagName("AttachmentHeader", basicNs))
			{
				// The content id also serves as the attachment name; a header without contentId
				// yields null for both.
				string contentId = header.SelectSingleNode("st:contentId", nsmgr)?.InnerText.Trim();
				// Подпись, переданная отдельной частью, указана ссылкой xop:Include вместо текста.
				var signInclude = header.SelectSingleNode("st:SignaturePKCS7/xop:Include", nsmgr) as XmlElement;
				result.Attachments.Add(new AttachmentContent
				{
					ContentId = contentId,
					SignContentId = signInclude == null ? null : CidToContentId(signInclude.GetAttribute("href")),
					Name = contentId
				});
			}

			foreach (XmlElement fsElement in doc.GetElementsByTagName("FSAttachment", basicNs))
			{
				// Each fragment gets its own manager binding prefix ns to that element's
				// namespace, which may differ from the basic one.
				var fsNsmgr = new XmlNamespaceManager(new NameTable());
				fsNsmgr.AddNamespace("ns", fsElement.NamespaceURI);
				result.FsAttachments.Add(FSAttachment.Parse(fsElement.OuterXml, fsNsmgr));
			}
			return result;
		}

		private static string CidToContentId(string href)
		{
			// Example: href cid:file%201 gives file 1; an href without the cid: prefix is only
			// unescaped.
			string id = href.StartsWith("cid:") ? href.Substring(4) : href;
			return System.Uri.UnescapeDataString(id);
		}
	}
}
