// Stand-in for the SMEV3 gateway: the SendRequest / GetResponse / Ack operations of the SMEV3 message exchange.
//
// The answer to a request is computed from the request itself:
// - its st:MessagePrimaryContent holds one element named {request root local name}Response, in the request root's
//   namespace and with its prefix, containing a copy of all child nodes of the request's root element;
// - MTOM parts come back as MTOM parts with the same content ids, file names and MIME types (st:AttachmentHeader with
//   contentId, MimeType and the request's SignaturePKCS7, parts referenced from ns:AttachmentContentList);
// - every RefAttachmentHeader uuid comes back as one st:FSAttachment per file found in that folder (S3 prefix "uuid/"
//   when S3 is configured and has objects there, else FTP folder /uuid), with the gateway's S3 or FTP credentials.
//   The folder is listed when the request arrives; an empty folder answers a Fault.
// Each request queues a status (requestIsAcceptedBySmev) and then this answer; GetResponse hands out the first queued
// message matching the selector (NamespaceURI / RootElementLocalName of the request content, messageID in UNP mode),
// Ack removes a handed out message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MimeKit;

namespace Smev3Gateway
{
	/// <summary>
	/// Ошибка, возвращаемая клиенту как SOAP Fault.
	/// </summary>
	public class FaultException : Exception
	{
		public FaultException(string message) : base(message) { }
	}

	/// <summary>
	/// Часть MTOM-сообщения запроса.
	/// </summary>
	public class Part
	{
		public string ContentId;
		public string FileName;
		public string MimeType;
		public byte[] Data;
		/// <summary>true, если часть указана в AttachmentHeader.</summary>
		public bool HasHeader;
		/// <summary>SignaturePKCS7 из AttachmentHeader (текст подписи или xop:Include на часть с подписью).</summary>
		public XmlElement SignaturePkcs7;
	}

	/// <summary>
	/// Принятый SendRequestRequest.
	/// </summary>
	public class SmevRequest
	{
		public string MessageId;
		public string SoapNs;
		public string Version;
		public string NodeId;
		/// <summary>Корневой элемент MessagePrimaryContent (в отдельном документе).</summary>
		public XmlElement Content;
		public List<Part> Parts = new List<Part>();
		public List<FsFile> Files = new List<FsFile>();
	}

	/// <summary>
	/// Сообщение в очереди ответов: статус или ответ на запрос.
	/// </summary>
	public class QueuedMessage
	{
		public string MessageId = Guid.NewGuid().ToString();
		public SmevRequest Request;
		public bool IsStatus;
	}

	public class Gateway
	{
		private const string TypesPrefix = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/";
		private const string RoutingNs = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3";
		private const string XopNs = "http://www.w3.org/2004/08/xop/include";
		private const string Soap11Ns = "http://schemas.xmlsoap.org/soap/envelope/";
		private const string Soap12Ns = "http://www.w3.org/2003/05/soap-envelope";

		private readonly FileStores _stores;
		private readonly object _sync = new object();
		private readonly List<QueuedMessage> _queue = new List<QueuedMessage>();
		private readonly Dictionary<string, QueuedMessage> _delivered = new Dictionary<string, QueuedMessage>();
		private readonly HashSet<string> _messageIds = new HashSet<string>();

		public Gateway(Options o)
		{
			_stores = new FileStores(o);
		}

		public Reply Handle(HttpListenerRequest req)
		{
			if (req.HttpMethod == "GET")
				return Wsdl(req.Url);

			string soapNs = Soap11Ns;
			try
			{
				Dictionary<string, Part> parts = new Dictionary<string, Part>();
				XmlDocument doc = Parse(Program.ReadBody(req), req.ContentType, parts);
				soapNs = doc.DocumentElement.NamespaceURI;
				XmlElement body = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body")
					?? throw new FaultException("В SOAP-конверте нет элемента Body");
				XmlElement op = body.ChildNodes.OfType<XmlElement>().FirstOrDefault()
					?? throw new FaultException("Элемент Body пуст");
				string action = (req.Headers["SOAPAction"] ?? "").Trim('"');
				string[] names = { "SendRequest", "GetResponse", "Ack" };
				string name = names.FirstOrDefault(n => op.LocalName == n + "Request")
					?? names.FirstOrDefault(n => action.EndsWith(n))
					?? throw new FaultException($"Неизвестная операция {op.LocalName} (SOAPAction {action})");
				string version = op.NamespaceURI.Substring(op.NamespaceURI.LastIndexOf('/') + 1);
				Ns ns = new Ns { Soap = soapNs, Types = op.NamespaceURI, Basic = TypesPrefix + "basic/" + version };

				switch (name)
				{
					case "SendRequest":
						CheckSignature(op, "SenderProvidedRequestData");
						return SendRequest(op, ns, parts);
					case "GetResponse":
						CheckSignature(op, "MessageTypeSelector");
						return GetResponse(op, ns);
					default:
						CheckSignature(op, "AckTargetMessage");
						return Ack(op, ns);
				}
			}
			catch (Exception ex) when (ex is FaultException || ex is XmlException || ex is FormatException)
			{
				return Fault(soapNs, ex is FaultException ? ex.Message : "Некорректное сообщение: " + ex.Message);
			}
		}

		/// <summary>
		/// Разбирает тело: XML или multipart/related (MTOM); части MTOM кроме корневой кладет в parts по Content-ID.
		/// </summary>
		private static XmlDocument Parse(byte[] data, string contentType, Dictionary<string, Part> parts)
		{
			XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
			if (contentType == null || !contentType.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
			{
				doc.Load(new MemoryStream(data));
				return doc;
			}

			ContentType ct = ContentType.Parse(contentType);
			Multipart mp = MimeEntity.Load(ct, new MemoryStream(data)) as Multipart;
			if (mp == null || mp.Count == 0)
				throw new FaultException("Пустое MTOM-сообщение");
			string start = ct.Parameters["start"]?.Trim('<', '>');
			MimePart root = mp.OfType<MimePart>().FirstOrDefault(p => p.ContentId == start) ?? (MimePart)mp[0];
			foreach (MimePart p in mp.OfType<MimePart>())
			{
				MemoryStream ms = new MemoryStream();
				p.Content.DecodeTo(ms);
				if (p == root)
				{
					ms.Position = 0;
					doc.Load(ms);
				}
				else
					parts[p.ContentId ?? ""] = new Part { ContentId = p.ContentId, FileName = p.FileName ?? p.ContentId, MimeType = p.ContentType.MimeType, Data = ms.ToArray() };
			}
			return doc;
		}

		/// <summary>
		/// Проверяет ds:Signature в CallerInformationSystemSignature над элементом signedName и, если есть, подпись RoutingInformation.
		/// </summary>
		private static void CheckSignature(XmlElement op, string signedName)
		{
			XmlElement signed = Find(op, signedName) ?? throw new FaultException($"Нет подписываемого элемента {signedName}");
			Verify(signed, Find(op, "CallerInformationSystemSignature"), "CallerInformationSystemSignature");
			XmlElement routing = op.GetElementsByTagName("RoutingInformation", RoutingNs).OfType<XmlElement>().FirstOrDefault();
			if (routing != null)
				Verify(routing, op.GetElementsByTagName("RoutingSignature", RoutingNs).OfType<XmlElement>().FirstOrDefault(), "RoutingSignature");
		}

		private static void Verify(XmlElement signed, XmlElement holder, string holderName)
		{
			XmlElement sig = holder?.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault()
				?? throw new FaultException($"Нет подписи ds:Signature в {holderName}");
			SignedXml sx = new SignedXml(signed.OwnerDocument);
			string id = signed.GetAttribute("Id");
			bool valid;
			try
			{
				sx.LoadXml(sig);
				if (id.Length == 0 || sx.SignedInfo.References.Count != 1 || ((Reference)sx.SignedInfo.References[0]).Uri != "#" + id)
					throw new FaultException($"Подпись в {holderName} должна ссылаться на {signed.LocalName} (#{id})");
				// CheckSignature() with no key verifies only against the key in the signature's
				// own KeyInfo, so any signer passes here. The real SMEV3 gateway also requires the
				// signing certificate to belong to the information system registered for the
				// sender.
				valid = sx.CheckSignature();
			}
			catch (CryptographicException ex)
			{
				throw new FaultException($"Подпись в {holderName} не проверена: {ex.Message}");
			}
			if (!valid)
				throw new FaultException($"Подпись в {holderName} над {signed.LocalName} неверна");
		}

		private Reply SendRequest(XmlElement op, Ns ns, Dictionary<string, Part> parts)
		{
			XmlElement data = Find(op, "SenderProvidedRequestData");
			SmevRequest r = new SmevRequest { MessageId = Text(data, "MessageID"), SoapNs = ns.Soap, NodeId = Text(data, "NodeID") };
			r.Version = ns.Types.Substring(ns.Types.LastIndexOf('/') + 1);
			if (string.IsNullOrEmpty(r.MessageId))
				throw new FaultException("Не указан MessageID");
			XmlElement content = Find(data, "MessagePrimaryContent")?.ChildNodes.OfType<XmlElement>().FirstOrDefault()
				?? throw new FaultException("MessagePrimaryContent пуст");
			XmlDocument own = new XmlDocument { PreserveWhitespace = true };
			r.Content = (XmlElement)own.AppendChild(own.ImportNode(content, true));

			foreach (XmlElement h in data.GetElementsByTagName("AttachmentHeader", "*"))
			{
				string cid = Text(h, "contentId");
				if (!parts.TryGetValue(cid ?? "", out Part p))
					throw new FaultException($"Нет MTOM-части с Content-ID <{cid}>, указанной в AttachmentHeader");
				p.HasHeader = true;
				p.MimeType = Text(h, "MimeType") ?? p.MimeType;
				XmlElement sig = Find(h, "SignaturePKCS7");
				p.SignaturePkcs7 = sig == null ? null : (XmlElement)own.ImportNode(sig, true);
			}
			r.Parts = parts.Values.ToList();

			foreach (XmlElement h in data.GetElementsByTagName("RefAttachmentHeader", "*"))
			{
				string uuid = Text(h, "uuid");
				List<FsFile> files = _stores.Find(uuid);
				if (files.Count == 0)
					throw new FaultException($"Файлы вложения {uuid} не найдены ни в S3, ни на FTP");
				r.Files.AddRange(files);
			}

			lock (_sync)
			{
				if (!_messageIds.Add(r.MessageId))
					throw new FaultException($"Сообщение с MessageID {r.MessageId} уже принято");
				_queue.Add(new QueuedMessage { Request = r, IsStatus = true });
				_queue.Add(new QueuedMessage { Request = r });
			}

			XmlDocument doc = Envelope(ns, out XmlElement body);
			XmlElement resp = El(body, ns.Types, "ns:SendRequestResponse");
			Metadata(resp, ns, r.MessageId, "REQUEST");
			// SMEVSignature stays empty in this stub, while the real SMEV3 gateway puts its own
			// signature over the message metadata into it.
			El(resp, ns.Types, "ns:SMEVSignature");
			return Xml(doc, ns.Soap, $"SendRequest {r.Version} {r.MessageId} {{{content.NamespaceURI}}}{content.LocalName}, MTOM {r.Parts.Count}, FS {r.Files.Count}");
		}

		private Reply GetResponse(XmlElement op, Ns ns)
		{
			XmlElement sel = Find(op, "MessageTypeSelector");
			string nsUri = Text(sel, "NamespaceURI"), rootName = Text(sel, "RootElementLocalName");
			string requestId = sel.GetAttribute("messageID");
			QueuedMessage m;
			lock (_sync)
			{
				m = _queue.FirstOrDefault(q => (string.IsNullOrEmpty(nsUri) || q.Request.Content.NamespaceURI == nsUri)
					&& (string.IsNullOrEmpty(rootName) || q.Request.Content.LocalName == rootName)
					&& (requestId.Length == 0 || q.Request.MessageId == requestId));
				if (m != null)
				{
					_queue.Remove(m);
					_delivered[m.MessageId] = m;
				}
			}

			XmlDocument doc = Envelope(ns, out XmlElement body);
			XmlElement grr = El(body, ns.Types, "ns:GetResponseResponse");
			if (m == null)
				return Xml(doc, ns.Soap, "GetResponse: пусто");

			SmevRequest r = m.Request;
			XmlElement rm = El(grr, ns.Types, "ns:ResponseMessage");
			XmlElement resp = El(rm, ns.Types, "ns:Response");
			// The Response and SenderProvidedResponseData get the Id values that signatures would
			// refer to, but this stub signs neither. The real gateway adds an SMEVSignature to the
			// ResponseMessage and carries the provider's CallerInformationSystemSignature over
			// SenderProvidedResponseData.
			resp.SetAttribute("Id", "SIGNED_BY_SMEV");
			El(resp, ns.Types, "ns:OriginalMessageId", r.MessageId);
			XmlElement data = El(resp, ns.Types, "ns:SenderProvidedResponseData");
			data.SetAttribute("Id", "SIGNED_BY_CALLER");
			El(data, ns.Types, "ns:MessageID", m.MessageId);
			El(data, ns.Types, "ns:To", r.NodeId ?? "consumer");
			List<Part> parts = m.IsStatus ? new List<Part>() : r.Parts;
			if (m.IsStatus)
			{
				XmlElement st = El(data, ns.Types, "ns:AsyncProcessingStatus");
				El(st, ns.Types, "ns:OriginalMessageId", r.MessageId);
				El(st, ns.Types, "ns:StatusCategory", "requestIsAcceptedBySmev");
				El(st, ns.Types, "ns:StatusDetails", "Запрос принят СМЭВ");
			}
			else
			{
				XmlElement answer = doc.CreateElement(r.Content.Prefix, r.Content.LocalName + "Response", r.Content.NamespaceURI);
				foreach (XmlNode n in r.Content.ChildNodes)
					answer.AppendChild(doc.ImportNode(n, true));
				El(data, ns.Basic, "st:MessagePrimaryContent").AppendChild(answer);
				if (parts.Any(p => p.HasHeader))
				{
					XmlElement list = El(data, ns.Basic, "st:AttachmentHeaderList");
					foreach (Part p in parts.Where(p => p.HasHeader))
					{
						XmlElement h = El(list, ns.Basic, "st:AttachmentHeader");
						El(h, ns.Basic, "st:contentId", p.ContentId);
						El(h, ns.Basic, "st:MimeType", p.MimeType);
						if (p.SignaturePkcs7 != null)
						{
							XmlElement sig = El(h, ns.Basic, "st:SignaturePKCS7");
							foreach (XmlNode n in p.SignaturePkcs7.ChildNodes)
								sig.AppendChild(doc.ImportNode(n, true));
						}
					}
				}
				if (r.Files.Count > 0)
				{
					XmlElement list = El(data, ns.Basic, "st:FSAttachmentsList");
					foreach (FsFile f in r.Files)
					{
						XmlElement a = El(list, ns.Basic, "st:FSAttachment");
						El(a, ns.Basic, "st:uuid", f.Uuid);
						El(a, ns.Basic, "st:UserName", f.UserName);
						El(a, ns.Basic, "st:Password", f.Password);
						El(a, ns.Basic, "st:FileName", f.FileName);
					}
				}
			}
			Metadata(resp, ns, m.MessageId, "RESPONSE");

			string info = $"GetResponse: {(m.IsStatus ? "статус" : "ответ")} {m.MessageId} на {r.MessageId}";
			if (parts.Count == 0)
				return Xml(doc, ns.Soap, info);

			XmlElement contents = El(grr, ns.Types, "ns:AttachmentContentList");
			foreach (Part p in parts)
			{
				XmlElement ac = El(contents, ns.Basic, "st:AttachmentContent");
				El(ac, ns.Basic, "st:Id", p.ContentId);
				El(El(ac, ns.Basic, "st:Content"), XopNs, "xop:Include").SetAttribute("href", "cid:" + p.ContentId);
			}
			return Mtom(doc, ns.Soap, parts, info + $", MTOM {parts.Count}");
		}

		private Reply Ack(XmlElement op, Ns ns)
		{
			XmlElement target = Find(op, "AckTargetMessage");
			string id = target.InnerText.Trim();
			lock (_sync)
			{
				if (!_delivered.Remove(id))
					throw new FaultException($"Сообщение {id} не выдавалось или уже подтверждено");
			}
			XmlDocument doc = Envelope(ns, out XmlElement body);
			El(body, ns.Types, "ns:AckResponse");
			return Xml(doc, ns.Soap, $"Ack {id} accepted={target.GetAttribute("accepted")}");
		}

		private static void Metadata(XmlElement parent, Ns ns, string messageId, string type)
		{
			XmlElement md = El(parent, ns.Types, "ns:MessageMetadata");
			El(md, ns.Types, "ns:MessageId", messageId);
			El(md, ns.Types, "ns:MessageType", type);
			El(md, ns.Types, "ns:SendingTimestamp", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
		}

		private class Ns
		{
			public string Soap, Types, Basic;
		}

		private static XmlDocument Envelope(Ns ns, out XmlElement body)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement env = (XmlElement)doc.AppendChild(doc.CreateElement("soap", "Envelope", ns.Soap));
			env.SetAttribute("xmlns:ns", ns.Types);
			env.SetAttribute("xmlns:st", ns.Basic);
			body = El(env, ns.Soap, "soap:Body");
			return doc;
		}

		private static XmlElement El(XmlNode parent, string ns, string qname, string text = null)
		{
			XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
			XmlElement e = doc.CreateElement(qname, ns);
			if (text != null)
				e.InnerText = text;
			return (XmlElement)parent.AppendChild(e);
		}

		/// <summary>Первый потомок с данным локальным именем (в любом пространстве имен).</summary>
		private static XmlElement Find(XmlElement parent, string localName)
		{
			return parent.GetElementsByTagName(localName, "*").OfType<XmlElement>().FirstOrDefault();
		}

		private static string Text(XmlElement parent, string localName)
		{
			return Find(parent, localName)?.InnerText.Trim();
		}

		private static string SoapContentType(string soapNs)
		{
			return soapNs == Soap12Ns ? "application/soap+xml; charset=utf-8" : "text/xml; charset=utf-8";
		}

		private static Reply Xml(XmlDocument doc, string soapNs, string info, int status = 200)
		{
			return new Reply { Status = status, ContentType = SoapContentType(soapNs), Body = Encoding.UTF8.GetBytes(doc.OuterXml), Info = info };
		}

		private static Reply Fault(string soapNs, string message)
		{
			XmlDocument doc = Envelope(new Ns { Soap = soapNs, Types = TypesPrefix + "1.2", Basic = TypesPrefix + "basic/1.2" }, out XmlElement body);
			XmlElement fault = El(body, soapNs, "soap:Fault");
			El(fault, "", "faultcode", "soap:Client");
			El(fault, "", "faultstring", message);
			return Xml(doc, soapNs, "Fault: " + message, 500);
		}

		/// <summary>
		/// Ответ multipart/related (MTOM): корневая часть application/xop+xml с конвертом, затем части вложений.
		/// </summary>
		private static Reply Mtom(XmlDocument doc, string soapNs, List<Part> parts, string info)
		{
			string startType = soapNs == Soap12Ns ? "application/soap+xml" : "text/xml";
			Multipart mp = new Multipart("related");
			mp.ContentType.Parameters.Add("type", "application/xop+xml");
			mp.ContentType.Parameters.Add("start", "<root.message@smev3-gateway>");
			mp.ContentType.Parameters.Add("start-info", startType);
			MimePart root = new MimePart("application", "xop+xml")
			{
				ContentId = "root.message@smev3-gateway",
				ContentTransferEncoding = ContentEncoding.Binary,
				Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(doc.OuterXml)))
			};
			root.ContentType.Charset = "utf-8";
			root.ContentType.Parameters.Add("type", startType);
			mp.Add(root);
			foreach (Part p in parts)
			{
				mp.Add(new MimePart(ContentType.Parse(p.MimeType ?? "application/octet-stream"))
				{
					ContentId = p.ContentId,
					ContentTransferEncoding = ContentEncoding.Binary,
					FileName = p.FileName,
					Content = new MimeContent(new MemoryStream(p.Data))
				});
			}
			FormatOptions options = FormatOptions.Default.Clone();
			options.NewLineFormat = NewLineFormat.Dos;
			using (MemoryStream ms = new MemoryStream())
			{
				mp.WriteTo(options, ms, true);
				string ct = Regex.Replace(mp.Headers[HeaderId.ContentType], @"\s+", " ").Trim();
				return new Reply { ContentType = ct, Body = ms.ToArray(), Info = info };
			}
		}

		private static Reply Wsdl(Uri url)
		{
			// This WSDL declares each Request and Response element with no type, whereas the real
			// gateway's WSDL describes them with the message-exchange XML schemas.
			string address = url.GetLeftPart(UriPartial.Path);
			Match v = Regex.Match(url.AbsolutePath, @"v(\d+\.\d+)");
			string types = TypesPrefix + (v.Success ? v.Groups[1].Value : "1.2");
			StringBuilder sb = new StringBuilder();
			sb.Append($@"<?xml version=""1.0"" encoding=""utf-8""?>
<wsdl:definitions xmlns:wsdl=""http://schemas.xmlsoap.org/wsdl/"" xmlns:soap=""http://schemas.xmlsoap.org/wsdl/soap/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:tns=""{types}"" targetNamespace=""{types}"" name=""SMEVMessageExchange"">
  <wsdl:types>
    <xsd:schema targetNamespace=""{types}"" elementFormDefault=""qualified"">
");
			string[] ops = { "SendRequest", "GetResponse", "Ack" };
			foreach (string op in ops)
				sb.Append($"      <xsd:element name=\"{op}Request\"/>\n      <xsd:element name=\"{op}Response\"/>\n");
			sb.Append("    </xsd:schema>\n  </wsdl:types>\n");
			foreach (string op in ops)
				sb.Append($"  <wsdl:message name=\"{op}Request\"><wsdl:part name=\"parameters\" element=\"tns:{op}Request\"/></wsdl:message>\n"
					+ $"  <wsdl:message name=\"{op}Response\"><wsdl:part name=\"parameters\" element=\"tns:{op}Response\"/></wsdl:message>\n");
			sb.Append("  <wsdl:portType name=\"SMEVMessageExchangePortType\">\n");
			foreach (string op in ops)
				sb.Append($"    <wsdl:operation name=\"{op}\"><wsdl:input message=\"tns:{op}Request\"/><wsdl:output message=\"tns:{op}Response\"/></wsdl:operation>\n");
			sb.Append("  </wsdl:portType>\n  <wsdl:binding name=\"SMEVMessageExchangeSoap11Binding\" type=\"tns:SMEVMessageExchangePortType\">\n"
				+ "    <soap:binding style=\"document\" transport=\"http://schemas.xmlsoap.org/soap/http\"/>\n");
			foreach (string op in ops)
				sb.Append($"    <wsdl:operation name=\"{op}\"><soap:operation soapAction=\"urn:{op}\"/><wsdl:input><soap:body use=\"literal\"/></wsdl:input><wsdl:output><soap:body use=\"literal\"/></wsdl:output></wsdl:operation>\n");
			sb.Append($@"  </wsdl:binding>
  <wsdl:service name=""SMEVMessageExchangeService"">
    <wsdl:port name=""SMEVMessageExchangeEndpoint"" binding=""tns:SMEVMessageExchangeSoap11Binding"">
      <soap:address location=""{address}""/>
    </wsdl:port>
  </wsdl:service>
</wsdl:definitions>
");
			return new Reply { Body = Encoding.UTF8.GetBytes(sb.ToString()), Info = "WSDL" };
		}
	}
}
