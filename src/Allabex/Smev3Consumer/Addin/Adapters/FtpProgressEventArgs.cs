using System;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	/// <summary>
	/// Ход передачи файла по FTP.
	/// </summary>
	public class FtpProgressEventArgs : EventArgs
	{
		public FtpProgressEventArgs(string fileName, long fileSize, int percent)
		{
			FileName = fileName;
			FileSize = fileSize;
			Percent = percent;
		}

		/// <summary>
		/// Имя файла.
		/// </summary>
		public string FileName { get; }

		/// <summary>
		/// Размер файла в байтах (0, если неизвестен).
		/// </summary>
		public long FileSize { get; }

		/// <summary>
		/// Процент переданных данных.
		/// </summary>
		public int Percent { get; }
	}
}
