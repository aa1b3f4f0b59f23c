/*
 * Carries the name of a file fetched over FTP together with its raw bytes.
 */
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.UploadService.Client;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	public class FtpDownloadResult
	{
		public string FtpFileName { get; set; }

		public byte[] FileContent { get; set; }
	}
}
