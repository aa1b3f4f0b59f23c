/*
 * Runs channel commands end to end. Each test stores a COMMAND message through NewCommand and
 * passes it to the channel's receive entry point with Host.Send. It then reads the stored copy
 * back by LINK to check the status the channel wrote. A successful upload is verified by fetching
 * the file from the FTP server. Failures are checked for both the thrown exception and the ERROR
 * status left on the message.
 */
using System;
using System.IO;
using System.Net;
using Allabex.RemoteMessaging;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// Commands the channel runs itself instead of sending them to SMEV3.
	/// </summary>
	public class CommandTests
	{
		private static Message NewCommand(ServiceChannel channel, string name, params (string Name, string Value)[] properties)
		{
			// Reloading by LINK after SaveMessage hands the test the stored message, with the LINK
			// that later lookups use.
			var msg = new Message("IN", "REQUEST", "COMMAND") { Channel = channel.VirtAddress, Name = name, From = "test" };
			foreach (var (pname, value) in properties) msg.AddNewProperty(new MessageProperty { Name = pname, Value = value });
			channel.SaveMessage(msg);
			return channel.GetMessage(msg.LINK);
		}

		[Fact]
		public void UploadFileToFtpPutsTheFileOnTheFtpServerAndAnswersItsFolder()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
			// Writing the file's own path into it makes the content unique, so a match on download
			// cannot come from an earlier run.
			File.WriteAllText(file, "command upload " + file);
			var channel = Host.Create();
			try
			{
				channel.Open();
				var msg = NewCommand(channel, "UploadFileToFtp", ("FileName", file));
				var resp = Host.Send(channel, msg);

				Assert.Equal("DELIVERED", channel.GetMessage(msg.LINK).Status.Value);
				// The FTP folder comes back only on the response, so the download URL is built
				// from that folder plus the local file name.
				string dir = resp.GetProperty("File.FtpDir").Value;
				var ftp = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:2121/{dir}/{Path.GetFileName(file)}");
				ftp.Credentials = new NetworkCredential("smev", "smev");
				using (var response = ftp.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
					Assert.Equal(File.ReadAllText(file), reader.ReadToEnd());
			}
			finally
			{
				Host.Close(channel);
				File.Delete(file);
			}
		}

		[Theory]
		[InlineData("DeleteFileFromFtp", typeof(InvalidOperationException))]
		[InlineData("UploadFileToFtp", typeof(FileNotFoundException))]
		public void FailedCommandIsMarkedErrorAndThrown(string name, Type error)
		{
			var channel = Host.Create();
			try
			{
				channel.Open();
				// The file name is a fresh GUID that is never created, so each command is expected
				// to fail on it with the exception type paired in its InlineData row.
				var msg = NewCommand(channel, name, ("FileName", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt")));
				Assert.IsType(error, Record.Exception(() => Host.Send(channel, msg)));
				var stored = channel.GetMessage(msg.LINK);
				Assert.Equal("ERROR", stored.Status.Value);
				// Status.Info must contain the exception's type name, e.g. "FileNotFoundException"
				// for the upload row.
				Assert.Contains(error.Name, stored.Status.Info);
			}
			finally { Host.Close(channel); }
		}
	}
}
