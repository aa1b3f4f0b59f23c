// Stand-in for Allabex.UploadService.Client's upload description: file name, MD5 checksum and size.
namespace Allabex.UploadService.Client.DTO
{
	/// <summary>
	/// Описание загружаемого файла.
	/// </summary>
	public class UploadFileInfo
	{
		/// <summary>
		/// Имя файла.
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// Контрольная сумма MD5 (hex, строчные буквы).
		/// </summary>
		public string Checksum { get; set; }

		/// <summary>
		/// Размер файла в байтах.
		/// </summary>
		public long Size { get; set; }
	}
}
