/*
 * Reads the namespace and version of the first element inside MessagePrimaryContent in a SOAP
 * envelope. Text before the envelope and after its closing tag is cut off, the rest is parsed as
 * XML, and a version pattern is taken from the namespace URI. A blank input, a missing content
 * element, an empty namespace or any exception gives (null, null), and failures are logged at
 * trace level when a logger is given.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.Smev3Consumer.Addin
{
	public static class XmlNamespaceHelper
	{
		public static (string Namespace, string Version) ExtractNamespaceAndVersion(string xml, ILogger logger = null)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(xml))
					return (null, null);

				// Находим начало Envelope и отрезаем всё до него
				int envelopeStart = xml.IndexOf("<soap:Envelope", StringComparison.OrdinalIgnoreCase);
				// Without a soap-prefixed Envelope, parsing starts at the first '<', so any
				// leading non-XML text is dropped.
				if (envelopeStart < 0)
					envelopeStart = xml.IndexOf('<');
				if (envelopeStart > 0)
					xml = xml.Substring(envelopeStart);

				// Отрезаем всё после закрывающего тега Envelope
				int envelopeEnd = xml.IndexOf("</soap:Envelope>", StringComparison.OrdinalIgnoreCase);
				// The tail is trimmed only when the soap-prefixed closing tag is found.
				if (envelopeEnd > 0)
				{
					envelopeEnd += "</soap:Envelope>".Length;
					xml = xml.Substring(0, envelopeEnd);
				}

				logger?.LogTrace("Полученный XML для вытягивание namespace и version: " + xml);

				var doc = new XmlDocument();
				doc.LoadXml(xml);

				XmlNode bodyContent = doc.SelectSingleNode("//*[local-name()='MessagePrimaryContent']");
				if (bodyContent == null)
					return (null, null);

				XmlElement rootElement = null;
				// Text and comment nodes are skipped; only the first child element counts.
				foreach (XmlNode node in bodyContent.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Element)
					{
						rootElement = (XmlElement)node;
						break;
					}
				}

				if (rootElement == null)
					return (null, null);

				var namespaceURI = rootElement.NamespaceURI;

				if (string.IsNullOrEmpty(namespaceURI))
					return (null, null);

				var versionMatch = Regex.Match(namespaceURI, @"(\d+\.\d+(?:\.\d+)?)");
				var versionFound = versionMatch.Success ? versionMatch.Groups[1].Value : null;

				if (!string.IsNullOrEmpty(versionFound))
					namespaceURI = namespaceURI.Replace("/" + versionFound, string.Empty);

				return (namespaceURI, versionFound);
			}
			catch (Exception e)
			{
				logger?.LogTrace($"Ошибка при получении Namespace и Version: {e}");
				return (null, null);
			}
		}
	}
}
