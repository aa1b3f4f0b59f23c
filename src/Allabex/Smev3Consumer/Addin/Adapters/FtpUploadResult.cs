namespace Allabex.Smev3Consumer.Addin.Adapters
{
	/// <summary>
	/// Результат загрузки файла на FTP.
	/// </summary>
	public class FtpUploadResult
	{
		/// <summary>
		/// Имя папки файла на FTP (uuid вложения).
		/// </summary>
		public string FtpDir { get; set; }

		/// <summary>
		/// Путь к файлу на FTP-сервере.
		/// </summary>
		public string FtpFilePath { get; set; }

		/// <summary>
		/// Хэш содержимого файла (текст base64 в байтах).
		/// </summary>
		public byte[] FileHash { get; set; }

		/// <summary>
		/// Подпись содержимого файла (текст base64 в байтах).
		/// </summary>
		public byte[] FileSignature { get; set; }
	}
}
