// Stand-in for Allabex.Core.Smev's certificate holder: the signer certificate and the SOAP actor it signs for.
using System.Security.Cryptography.X509Certificates;

namespace Allabex.Core.Smev
{
	/// <summary>
	/// Сертификат, которым подписываются сообщения СМЭВ.
	/// </summary>
	public class SmevCertificate
	{
		/// <summary>
		/// Актор SOAP, от имени которого ставится подпись.
		/// </summary>
		public string Autor { get; set; }

		/// <summary>
		/// Сертификат с закрытым ключом.
		/// </summary>
		public X509Certificate2 Certificate { get; set; }
	}
}
