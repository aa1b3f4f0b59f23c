// Stand-in for Allabex.Core.Smev's SOAP signing helpers: XML-DSig (exclusive c14n, RSA-SHA256, SHA-256) of the
// element carrying the Id attribute, the ds:Signature being appended to the given signature element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Allabex.Core.Smev.Utils
{
	/// <summary>
	/// Подпись SOAP-сообщений СМЭВ 3.
	/// </summary>
	public static class SoapHeaderUtils
	{
		private static readonly string[] SmevSignedIds = { "SIGNED_BY_CONSUMER", "SIGNED_BY_CALLER" };

		/// <summary>
		/// Признак использования общего подписчика; заглушка только хранит значение.
		/// </summary>
		public static bool IsEnabledStaticSigner { get; set; }

		/// <summary>
		/// Подписывает элемент тела SOAP с Id="SIGNED_BY_CONSUMER" или Id="SIGNED_BY_CALLER",
		/// подпись добавляется в элемент CallerInformationSystemSignature.
		/// </summary>
		/// <param name="doc">SOAP-сообщение.</param>
		/// <param name="cert">Сертификат подписи.</param>
		/// <param name="addKeyInfo">Добавлять ли сертификат в KeyInfo подписи.</param>
		/// <returns>Добавленный элемент Signature.</returns>
		public static XmlElement SignXmlSoapSmev3(XmlDocument doc, SmevCertificate cert, bool addKeyInfo)
		{
			XmlElement body = Descendants(doc.DocumentElement).FirstOrDefault(e => e.LocalName == "Body")
				?? throw new InvalidOperationException("В SOAP-сообщении не найден элемент Body.");

			XmlElement signed = SmevSignedIds
				.Select(id => Descendants(body).FirstOrDefault(e => e.GetAttribute("Id") == id))
				.FirstOrDefault(e => e != null)
				?? throw new InvalidOperationException("В теле SOAP-сообщения не найден элемент с Id=\"SIGNED_BY_CONSUMER\" или Id=\"SIGNED_BY_CALLER\".");

			XmlElement target = Descendants(doc.DocumentElement).FirstOrDefault(e => e.LocalName == "CallerInformationSystemSignature")
				?? throw new InvalidOperationException("В SOAP-сообщении не найден элемент CallerInformationSystemSignature.");

			return AppendSignature(doc, cert, signed.GetAttribute("Id"), target, addKeyInfo);
		}

		/// <summary>
		/// Подписывает заданный элемент сообщения, подпись добавляется в заданный элемент подписи.
		/// </summary>
		/// <param name="doc">SOAP-сообщение.</param>
		/// <param name="cert">Сертификат подписи.</param>
		/// <param name="elementName">Локальное имя подписываемого элемента (должен иметь атрибут Id).</param>
		/// <param name="elementNs">Пространство имен подписываемого элемента.</param>
		/// <param name="signatureElementName">Локальное имя элемента, в который добавляется подпись.</param>
		/// <param name="signatureElementNs">Пространство имен элемента подписи.</param>
		/// <param name="addKeyInfo">Добавлять ли сертификат в KeyInfo подписи.</param>
		/// <param name="useExcC14n">Исключающая канонизация; заглушка поддерживает только её.</param>
		/// <param name="useSha256">Алгоритмы RSA-SHA256/SHA-256; заглушка поддерживает только их.</param>
		/// <param name="throwIfNotFound">Бросать ли исключение, если элементы не найдены (иначе вернуть null).</param>
		/// <returns>Добавленный элемент Signature или null.</returns>
		public static XmlElement SignXmlSoapHeader(XmlDocument doc, SmevCertificate cert, string elementName, string elementNs,
			string signatureElementName, string signatureElementNs, bool addKeyInfo, bool useExcC14n, bool useSha256, bool throwIfNotFound)
		{
			if (!useExcC14n || !useSha256) throw new NotSupportedException("Поддерживается только подпись с исключающей канонизацией и RSA-SHA256.");

			XmlElement signed = doc.GetElementsByTagName(elementName, elementNs).OfType<XmlElement>().FirstOrDefault();
			XmlElement target = doc.GetElementsByTagName(signatureElementName, signatureElementNs).OfType<XmlElement>().FirstOrDefault();
			if (signed == null || target == null || !signed.HasAttribute("Id"))
			{
				if (!throwIfNotFound) return null;
				throw new InvalidOperationException($"В сообщении не найден элемент {elementName} с атрибутом Id или элемент подписи {signatureElementName}.");
			}

			return AppendSignature(doc, cert, signed.GetAttribute("Id"), target, addKeyInfo);
		}

		private static XmlElement AppendSignature(XmlDocument doc, SmevCertificate cert, string id, XmlElement target, bool addKeyInfo)
		{
			X509Certificate2 certificate = cert?.Certificate ?? throw new ArgumentException("Не задан сертификат подписи.", nameof(cert));

			var signedXml = new SignedXml(doc)
			{
				SigningKey = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException($"У сертификата {certificate.SerialNumber} нет закрытого ключа RSA."),
			};
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

			var reference = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url };
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);

			if (addKeyInfo)
			{
				var keyInfo = new KeyInfo();
				keyInfo.AddClause(new KeyInfoX509Data(certificate));
				signedXml.KeyInfo = keyInfo;
			}

			signedXml.ComputeSignature();
			return (XmlElement)target.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
		}

		private static IEnumerable<XmlElement> Descendants(XmlElement root)
		{
			return root.GetElementsByTagName("*").OfType<XmlElement>();
		}
	}
}
