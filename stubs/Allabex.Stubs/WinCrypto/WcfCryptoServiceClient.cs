// Stand-in for Allabex.WinCrypto's client of the signing service: does the signing locally with the certificate
// from LocalMachine/My (WinCryptoSignerData, SoapHeaderUtils) instead of calling a server.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Xml;
using Allabex.Core.Smev;
using Allabex.Core.Smev.Utils;

namespace Allabex.WinCrypto
{
	/// <summary>
	/// Клиент сервиса подписи.
	/// </summary>
	public class WcfCryptoServiceClient
	{
		private const string RoutingNs = "urn://x-artefacts-smev-gov-ru/services/message-exchange/types/routing/1.3";

		public WcfCryptoServiceClient(string url)
		{
			Url = url;
		}

		/// <summary>
		/// Адрес сервиса (заглушкой не используется: подпись выполняется локально).
		/// </summary>
		public string Url { get; }

		/// <summary>
		/// Обращения к сервису ("операция номер_сертификата адрес"), как их записал бы сам сервис.
		/// </summary>
		public static ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

		/// <summary>
		/// Состояние подключения.
		/// </summary>
		public CommunicationState State { get; private set; } = CommunicationState.Created;

		public void Open()
		{
			State = CommunicationState.Opened;
		}

		public void Close()
		{
			State = CommunicationState.Closed;
		}

		/// <summary>
		/// Подписывает SOAP-сообщение СМЭВ 3 (и RoutingInformation, если он есть).
		/// </summary>
		/// <param name="certNumber">Серийные номера сертификатов через ';' (берется первый найденный).</param>
		/// <param name="soapXml">SOAP-сообщение.</param>
		/// <param name="useCache">Кэширование подписчика на стороне сервиса; заглушкой не используется.</param>
		/// <param name="cryptoLib">Криптобиблиотека сервиса; заглушкой не используется.</param>
		/// <param name="smevName">Версия СМЭВ; заглушкой не используется.</param>
		/// <returns>Подписанное SOAP-сообщение.</returns>
		public string SignSmevMessage(string certNumber, string soapXml, bool useCache, string cryptoLib, string smevName)
		{
			Calls.Enqueue($"{nameof(SignSmevMessage)} {certNumber} {Url}");
			var cert = new SmevCertificate { Autor = "http://smev.gosuslugi.ru/actors/smev", Certificate = FindCertificate(certNumber) };
			var doc = new XmlDocument();
			doc.LoadXml(soapXml);

			SoapHeaderUtils.SignXmlSoapSmev3(doc, cert, true);
			if (doc.GetElementsByTagName("RoutingInformation", RoutingNs).Count > 0)
				SoapHeaderUtils.SignXmlSoapHeader(doc, cert, "RoutingInformation", RoutingNs, "RoutingSignature", RoutingNs, true, true, true, true);

			return doc.InnerXml;
		}

		/// <summary>
		/// Формирует отсоединенную подпись CMS блока данных.
		/// </summary>
		/// <param name="certNumber">Серийные номера сертификатов через ';' (берется первый найденный).</param>
		/// <param name="data">Блок данных.</param>
		/// <param name="useCache">Кэширование подписчика на стороне сервиса; заглушкой не используется.</param>
		/// <param name="useTsp">Штамп времени TSP; заглушкой не поддерживается.</param>
		/// <param name="useCades">Усовершенствованная подпись CAdES; заглушкой не поддерживается.</param>
		/// <param name="isAttachHash">Подписывать предварительно вычисленный хэш данных.</param>
		/// <returns>Подпись CMS в Base64 (байты текста).</returns>
		public byte[] SignMessage(string certNumber, byte[] data, bool useCache, bool useTsp, bool useCades, bool isAttachHash)
		{
			Calls.Enqueue($"{nameof(SignMessage)} {certNumber} {Url}");
			if (useTsp || useCades) throw new NotSupportedException("Штамп времени и подпись CAdES не поддерживаются.");

			var signer = new WinCryptoSignerData(new WinCryptoArgs
			{
				Certificate = FindCertificate(certNumber),
				StoreLocation = StoreLocation.LocalMachine,
				SigDate = DateTime.Now,
			});
			if (isAttachHash) signer.Args.MessageDigest = Convert.FromBase64String(Encoding.UTF8.GetString(Hash(signer, data)));

			using (var content = new MemoryStream(data))
			using (var signature = new MemoryStream())
			{
				signer.Sign(content, signature);
				return Encoding.UTF8.GetBytes(Convert.ToBase64String(signature.ToArray()));
			}
		}

		/// <summary>
		/// Вычисляет хэш SHA-256 блока данных.
		/// </summary>
		/// <param name="certNumber">Серийные номера сертификатов через ';' (берется первый найденный).</param>
		/// <param name="data">Блок данных.</param>
		/// <param name="useCache">Кэширование подписчика на стороне сервиса; заглушкой не используется.</param>
		/// <returns>Хэш в Base64 (байты текста).</returns>
		public byte[] GetHash(string certNumber, byte[] data, bool useCache)
		{
			Calls.Enqueue($"{nameof(GetHash)} {certNumber} {Url}");
			return Hash(new WinCryptoSignerData(new WinCryptoArgs { Certificate = FindCertificate(certNumber), StoreLocation = StoreLocation.LocalMachine }), data);
		}

		private static byte[] Hash(WinCryptoSignerData signer, byte[] data)
		{
			using (var content = new MemoryStream(data))
			using (var hash = new MemoryStream())
			{
				signer.Hash(content, hash);
				return hash.ToArray();
			}
		}

		private X509Certificate2 FindCertificate(string certNumber)
		{
			if (State != CommunicationState.Opened) throw new InvalidOperationException("Подключение к сервису подписи не открыто.");

			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.OpenExistingOnly);
			try
			{
				foreach (string number in (certNumber ?? "").Split(';'))
				{
					var found = store.Certificates.Find(X509FindType.FindBySerialNumber, number.Trim(), false);
					if (found.Count > 0) return found[0];
				}
			}
			finally
			{
				store.Close();
			}
			throw new InvalidOperationException($"Ни один из сертификатов {certNumber} в хранилище {StoreName.My}/{StoreLocation.LocalMachine} не найден.");
		}
	}
}
