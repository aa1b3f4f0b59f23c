namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Заголовок вложения, переданного через файловое хранилище (FTP или S3).
	/// </summary>
	public class RefAttachmentHeader
	{
		/// <summary>
		/// Имя папки файла в хранилище (uuid).
		/// </summary>
		public string FileUuid { get; set; }

		/// <summary>
		/// Хэш файла (текст base64).
		/// </summary>
		public string FileHash { get; set; }

		/// <summary>
		/// MIME-тип файла.
		/// </summary>
		public string FileMime { get; set; }

		/// <summary>
		/// Отсоединенная подпись PKCS#7 файла (текст base64).
		/// </summary>
		public string FileSign { get; set; }
	}
}
