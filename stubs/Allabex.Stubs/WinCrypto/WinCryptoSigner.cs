// Stand-in for Allabex.WinCrypto's signers: detached CMS (PKCS#7) signatures with SHA-256 through SignedCms.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Allabex.WinCrypto
{
	/// <summary>
	/// Базовый класс подписчика.
	/// </summary>
	public abstract class WinCryptoSigner
	{
		/// <summary>
		/// Объект блокировки для последовательного использования подписчика.
		/// </summary>
		public object SyncRoot { get; } = new object();
	}

	/// <summary>
	/// Подписчик блоков данных: отсоединенная подпись CMS и хэш SHA-256.
	/// </summary>
	public class WinCryptoSignerData : WinCryptoSigner
	{
		private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

		public WinCryptoSignerData(WinCryptoArgs args)
		{
			Args = args ?? throw new ArgumentNullException(nameof(args));
		}

		/// <summary>
		/// Параметры подписи.
		/// </summary>
		public WinCryptoArgs Args { get; }

		/// <summary>
		/// Записывает в <paramref name="signature"/> отсоединенную подпись CMS (DER) данных <paramref name="content"/>.
		/// SignedCms не подписывает готовый хэш, поэтому заданный в Args.MessageDigest хэш сверяется с хэшем данных.
		/// </summary>
		public void Sign(Stream content, Stream signature)
		{
			byte[] data = ReadAll(content);
			if (Args.MessageDigest != null && !ComputeHash(data).SequenceEqual(Args.MessageDigest))
				throw new CryptographicException("Переданный хэш не совпадает с хэшем SHA-256 подписываемых данных.");

			var cms = new SignedCms(new ContentInfo(data), true);
			var signer = new CmsSigner(Args.Certificate)
			{
				DigestAlgorithm = new Oid(Sha256Oid),
				IncludeOption = X509IncludeOption.EndCertOnly,
			};
			if (Args.SigDate.HasValue) signer.SignedAttributes.Add(new Pkcs9SigningTime(Args.SigDate.Value));
			cms.ComputeSignature(signer);

			byte[] encoded = cms.Encode();
			signature.Write(encoded, 0, encoded.Length);
		}

		/// <summary>
		/// Записывает в <paramref name="hash"/> хэш SHA-256 данных <paramref name="content"/> как текст Base64 в UTF-8.
		/// </summary>
		public void Hash(Stream content, Stream hash)
		{
			byte[] text = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(ComputeHash(ReadAll(content))));
			hash.Write(text, 0, text.Length);
		}

		private static byte[] ComputeHash(byte[] data)
		{
			using (var sha = SHA256.Create()) return sha.ComputeHash(data);
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}
}
