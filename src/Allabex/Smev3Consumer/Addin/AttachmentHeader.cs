namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Заголовок вложения, передаваемого частью MTOM-сообщения.
	/// </summary>
	public class AttachmentHeader
	{
		/// <summary>
		/// Имя файла вложения.
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// Content-ID части MTOM-сообщения.
		/// </summary>
		public string ContentId { get; set; }

		/// <summary>
		/// Содержимое файла.
		/// </summary>
		public byte[] ContentObject { get; set; }

		/// <summary>
		/// Отсоединенная подпись PKCS#7 содержимого (текст base64).
		/// </summary>
		public string SignaturePkcs7 { get; set; }

		/// <summary>
		/// MIME-тип файла.
		/// </summary>
		public string MimeType { get; set; }
	}
}
