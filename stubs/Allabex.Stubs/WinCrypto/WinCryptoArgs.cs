// Stand-in for Allabex.WinCrypto's signing arguments: certificate, signing time and a precomputed digest.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Allabex.WinCrypto
{
	/// <summary>
	/// Параметры подписи данных.
	/// </summary>
	public class WinCryptoArgs
	{
		/// <summary>
		/// Сертификат подписи с закрытым ключом.
		/// </summary>
		public X509Certificate2 Certificate { get; set; }

		/// <summary>
		/// Хранилище, из которого взят сертификат.
		/// </summary>
		public StoreLocation StoreLocation { get; set; }

		/// <summary>
		/// Время подписи (атрибут signingTime); null — без атрибута.
		/// </summary>
		public DateTime? SigDate { get; set; }

		/// <summary>
		/// Заранее вычисленный хэш SHA-256 подписываемых данных; null — хэш вычисляется при подписи.
		/// </summary>
		public byte[] MessageDigest { get; set; }
	}
}
