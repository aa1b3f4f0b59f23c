/*
 * Exercises the HTTP S3 adapter against a local S3 endpoint. Channels are opened with the S3
 * overrides from AttachmentsTests, and adapters are built from the channel and its message
 * service. Each test checks an upload, list, download and delete round trip, a download fallback,
 * or how a missing key fails. One test seeds a file at the bucket root through HttpS3Client
 * directly and removes it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Allabex.Smev3Consumer.Addin.Adapters.HttpS3;
using Amazon.S3;
using Microservices.Smev3Channels.HttpS3API;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// The HTTP S3 adapter as the channel makes it, against the local S3 (moto_server).
	/// </summary>
	public class HttpS3AdapterTests
	{
		private static ServiceChannel OpenChannel()
		{
			var channel = Host.Create(AttachmentsTests.S3);
			channel.Open();
			return channel;
		}

		[Fact]
		public void UploadedFileIsListedDownloadedAndDeleted()
		{
			var channel = OpenChannel();
			try
			{
				var adapter = new HttpS3Adapter(channel.MessageService, channel);
				byte[] data = Encoding.UTF8.GetBytes("s3 file " + Guid.NewGuid());

				// The stored key is the adapter's folder plus the second name, e.g.
				// "{S3Dir}/doc.txt". The hash must equal channel.GetHash over the same bytes.
				var uploaded = adapter.UploadFile("ignored.txt", "doc.txt", data);
				Assert.Equal($"{uploaded.S3Dir}/doc.txt", uploaded.S3FilePath);
				Assert.Equal(channel.GetHash(data), uploaded.FileHash);
				// A new adapter lists and deletes before any upload or download of its own.
				var fresh = new HttpS3Adapter(channel.MessageService, channel);
				Assert.Contains(fresh.ListFiles().S3Objects, o => o.Key == uploaded.S3FilePath);

				Assert.Equal(data, adapter.DownloadFile("test", "test", "doc.txt", uploaded.S3FilePath).FileContent);

				// Deleting through yet another adapter and then listing through the first shows
				// that the deletion is seen across adapter instances.
				new HttpS3Adapter(channel.MessageService, channel).DeleteFiles(new[] { uploaded.S3FilePath });
				Assert.DoesNotContain(adapter.ListFiles().S3Objects, o => o.Key == uploaded.S3FilePath);
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void DownloadMissingInItsFolderIsRetriedByFileName()
		{
			var channel = OpenChannel();
			string name = Guid.NewGuid() + ".txt";
			byte[] data = Encoding.UTF8.GetBytes("at the root");
			var client = new HttpS3Client(new HttpS3Config { ServiceURL = channel.Settings.HttpS3Url, Login = "test", Password = "test" });
			try
			{
				using (var ms = new MemoryStream(data)) client.UploadFile(name, ms);
				var adapter = new HttpS3Adapter(channel.MessageService, channel);

				// The key's folder is a fresh GUID that holds nothing. Getting the bytes back
				// therefore shows the adapter fell back to the root key equal to the file name.
				Assert.Equal(data, adapter.DownloadFile("test", "test", name, Guid.NewGuid() + "/" + name).FileContent);
			}
			finally
			{
				client.DeleteFiles(new[] { name });
				Host.Close(channel);
			}
		}

		[Theory]
		[InlineData("missing.txt", typeof(AmazonS3Exception), "Ошибка при скачивании файла missing.txt")]
		[InlineData("folder/missing.txt", typeof(Exception), "Общая ошибка при скачивании файла folder/missing.txt: Файл missing.txt не найден в S3.")]
		public void MissingKeyEndsInAnError(string key, Type error, string message)
		{
			var channel = OpenChannel();
			try
			{
				var adapter = new HttpS3Adapter(channel.MessageService, channel);
				var thrown = Assert.ThrowsAny<Exception>(() => adapter.DownloadFile("test", "test", Path.GetFileName(key), key));
				// ThrowsAny also accepts subclasses, so the exact type is compared here. A bare
				// key must surface the S3 exception itself, while a key with a folder must end in
				// a plain Exception.
				Assert.Equal(error, thrown.GetType());
				Assert.StartsWith(message, thrown.Message);
			}
			finally { Host.Close(channel); }
		}
	}
}
