/*
 * Runs attachments end to end. Each test starts a channel on its own request namespace with extra
 * settings, sends an empty request element whose properties name the files to attach, waits for
 * the correlated GetResponseResponse, and compares what the answer stores with the bytes that were
 * sent. The local gateway echoes the request, its MTOM parts and its file-store files back in the
 * answer. Stored contents are read either as base64 text held in the answer or, for link storage,
 * by downloading the URL= line of a .url content. Every test closes its channel in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Allabex.RemoteMessaging;
using Allabex.Smev3Consumer.Addin.Adapters;
using Ionic.Zip;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// Attachments sent with a request and stored from its answer, through the channel, the gateway replacement
	/// and the local FTP, S3 and upload service.
	/// </summary>
	public class AttachmentsTests
	{
		/// <summary>
		/// Settings for the s3 case. The URL ends in the bucket path, and together with the login
		/// and password it matches the local gateway's default S3 options, so the gateway lists the
		/// same bucket the channel is told to use.
		/// </summary>
		public static readonly (string, string)[] S3 = { ("SMEV3CONS.HTTPS3.URL", "http://127.0.0.1:5055/smev3/"), ("SMEV3CONS.HTTPS3.LOGIN", "test"), ("SMEV3CONS.HTTPS3.PASSWORD", "test") };

		private static string TempFile(string name, byte[] data)
		{
			string path = Path.Combine(TempDir(), name);
			File.WriteAllBytes(path, data);
			return path;
		}

		/// <summary>
		/// A fresh GUID-named folder per call keeps files of the same name from overwriting each
		/// other, such as the source.txt files of different tests.
		/// </summary>
		private static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "attachments-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// The appended GUID makes every payload differ, so an equality check can only pass for
		/// bytes sent in this run and not for a file left from an earlier one.
		/// </summary>
		private static byte[] Unique(string text) => Encoding.UTF8.GetBytes(text + " " + Guid.NewGuid());

		/// <summary>
		/// Sends a request of namespace ns with the given properties and returns its polled answer.
		/// </summary>
		private static Message SendAndWait(ServiceChannel channel, string ns, params (string, string)[] properties)
		{
			// The request is the empty element r:Request in ns, so the local gateway answers with
			// an empty r:RequestResponse; the properties carry the attachments and options. The
			// wait is keyed on msg.LINK and the GetResponseResponse name.
			var msg = Host.NewMessage(channel, $"<r:Request xmlns:r=\"{ns}\"/>", properties);
			Host.Send(channel, msg);
			return Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
		}

		/// <summary>
		/// Contents kept in the answer itself come back from Host.Content as base64 text. Convert
		/// throws FormatException for anything else, which fails the test.
		/// </summary>
		private static byte[] Stored(ServiceChannel channel, Message answer, string name) => Convert.FromBase64String(Host.Content(channel, answer, name));

		/// <summary>
		/// The link of a .url content (an Internet shortcut).
		/// </summary>
		private static string Link(ServiceChannel channel, Message answer, string name) =>
			Host.Content(channel, answer, name).Split('\n').Single(l => l.StartsWith("URL=")).Substring(4).Trim();

		/// <summary>
		/// The bytes a .url content links to (a file:// or http:// link).
		/// </summary>
		private static byte[] Linked(ServiceChannel channel, Message answer, string name)
		{
			using (var client = new WebClient())
				return client.DownloadData(Link(channel, answer, name));
		}

		[Theory]
		[InlineData("ftp", null)]
		[InlineData("s3", null)]
		[InlineData("mtom", null)]
		[InlineData("mtom", "part-1")]
		public void AttachmentSentByEachTransportComesBackStoredWithTheSameBytes(string transport, string contentId)
		{
			// A namespace per transport keeps the cases apart in the local gateway's queue, which
			// it filters by the NamespaceURI the selector names.
			string ns = "urn:test:att-" + transport;
			var channel = Host.Start(ns, "Request", transport == "s3" ? S3 : new (string, string)[0]);
			try
			{
				byte[] data = Unique("sent by " + transport);
				var props = new[] { ("{REF_ATTACHMENT}_doc.txt", TempFile("source.txt", data)) };
				// {IS_MTOM} sends the attachment as an MTOM part. {CONTENT_ID} names that part,
				// and the answer then stores it under the content id: ("mtom", "part-1") is read
				// back as part-1, and every other case as doc.txt.
				if (transport == "mtom") props = props.Append(("{IS_MTOM}", "")).ToArray();
				if (contentId != null) props = props.Append(("{CONTENT_ID}", contentId)).ToArray();

				var answer = SendAndWait(channel, ns, props);
				string name = contentId ?? "doc.txt";
				Assert.Equal(data, Stored(channel, answer, name));
				// The stored content's comment shows the route taken: it must mention MTOM for
				// parts and ФХ for files that came through FTP or S3.
				Assert.Contains(transport == "mtom" ? "MTOM" : "ФХ", answer.GetContent(name).Comment);
			}
			finally { Host.Close(channel); }
		}

		/// <summary>
		/// Serves data at prefix to a request authorised (Basic) as user/secret until the listener is closed.
		/// </summary>
		private static HttpListener ServeWithBasicAuth(string prefix, byte[] data)
		{
			// Under the Basic scheme the listener itself challenges requests without credentials,
			// so GetContext returns only requests that carry a Basic identity. Other names or
			// passwords get 403, and any path under prefix serves the same data.
			var listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
			listener.Prefixes.Add(prefix);
			listener.Start();
			Task.Run(() =>
			{
				try
				{
					// When the using block disposes the listener, GetContext throws. The when
					// filter, true once IsListening is false, then ends the loop quietly; an error
					// while still listening is rethrown inside the task.
					while (true)
					{
						var ctx = listener.GetContext();
						var id = (HttpListenerBasicIdentity)ctx.User.Identity;
						if (id.Name == "user" && id.Password == "secret") ctx.Response.OutputStream.Write(data, 0, data.Length);
						else ctx.Response.StatusCode = 403;
						ctx.Response.Close();
					}
				}
				catch (Exception) when (!listener.IsListening) { }
			});
			return listener;
		}

		[Theory]
		[InlineData("{REF_ATTACHMENT_TEXT}_a.txt", null)]
		[InlineData("{REF_ATTACHMENT_BASE64}_a.txt", null)]
		[InlineData("{REF_ATTACHMENT}_a.txt", "|user|secret")]
		[InlineData("{REF_ATTACHMENT}_a.txt", "|user|secret|Basic")]
		public void EachSourceIsSentAsAFile(string name, string credentials)
		{
			var channel = Host.Start("urn:test:source", "Request");
			// The port is fixed. The server below starts for every case, though only the plain
			// {REF_ATTACHMENT} cases request it.
			const string prefix = "http://127.0.0.1:7611/source/";
			try
			{
				byte[] data = Unique("source " + name + credentials);
				// Worked values: TEXT sends the data as UTF-8 text, BASE64 sends its base64
				// string, and the other cases send a URL such as prefix +
				// "a.bin|user|secret|Basic", whose suffix carries the credentials the server
				// demands. Every case must store a.txt with the original bytes.
				string value = name.Contains("TEXT") ? Encoding.UTF8.GetString(data) : name.Contains("BASE64") ? Convert.ToBase64String(data) : prefix + "a.bin" + credentials;
				using (ServeWithBasicAuth(prefix, data))
					Assert.Equal(data, Stored(channel, SendAndWait(channel, "urn:test:source", (name, value)), "a.txt"));
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void PackedSetCarriesSignatureAndPlacedHashAndMime()
		{
			var channel = Host.Start("urn:test:pack", "Request");
			try
			{
				byte[] doc = Unique("%PDF-1.4 document");
				// {PLACE_ATTACH_ATT_TO_XML} is a backslash-separated spec, and the asserts below
				// show its effect on meta.xml: m:Hash receives the UTF-8 text of
				// channel.GetHash(doc), and m:Mime receives application/pdf. {SIGN_NAME} adds
				// doc.pdf.sig, and {PACK_NAME} "pack" gives the answer a pack.zip holding all
				// three files.
				var answer = SendAndWait(channel, "urn:test:pack",
					("{REF_ATTACHMENT}_doc.pdf", TempFile("source.pdf", doc)),
					("{REF_ATTACHMENT_TEXT}_meta.xml", "<m:Meta xmlns:m=\"urn:meta\"><m:Hash/><m:Mime/></m:Meta>"),
					("{PLACE_ATTACH_ATT_TO_XML}", @"doc.pdf\Hash\Mime\\meta.xml\urn:meta"),
					("{SIGN_NAME}", "doc.pdf"),
					("{PACK_NAME}", "pack"));

				using (var zip = ZipFile.Read(new MemoryStream(Stored(channel, answer, "pack.zip"))))
				{
					Assert.Equal(new[] { "doc.pdf", "doc.pdf.sig", "meta.xml" }, zip.Entries.Select(e => e.FileName).OrderBy(n => n));
					Assert.Equal(doc, Entry(zip, "doc.pdf"));

					var meta = new XmlDocument();
					meta.Load(new MemoryStream(Entry(zip, "meta.xml")));
					Assert.Equal(Encoding.UTF8.GetString(channel.GetHash(doc)), meta.DocumentElement["Hash", "urn:meta"].InnerText);
					Assert.Equal("application/pdf", meta.DocumentElement["Mime", "urn:meta"].InnerText);

					// The .sig entry is base64 text of a detached CMS signature over the document
					// bytes. CheckSignature(true) verifies the signature value only and skips
					// certificate chain validation.
					var cms = new SignedCms(new ContentInfo(doc), true);
					cms.Decode(Convert.FromBase64String(Encoding.UTF8.GetString(Entry(zip, "doc.pdf.sig"))));
					cms.CheckSignature(true);
				}
			}
			finally { Host.Close(channel); }
		}

		private static byte[] Entry(ZipFile zip, string name)
		{
			using (var ms = new MemoryStream())
			{
				zip[name].Extract(ms);
				return ms.ToArray();
			}
		}

		[Theory]
		[InlineData("FileSystem")]
		[InlineData("UploadService")]
		public void AnswerFileIsStoredAsALinkToTheSameBytes(string storage)
		{
			string dir = TempDir();
			// STORAGE_TYPE picks where answer files go. Both kinds give the answer a doc.txt.url
			// content in place of the bytes.
			var channel = Host.Start("urn:test:storage", "Request", ("SMEV3CONS.CONTENT.STORAGE_TYPE", storage), ("SMEV3CONS.CONTENT.STORAGE_DIR", dir));
			try
			{
				byte[] data = Unique("stored in " + storage);
				var answer = SendAndWait(channel, "urn:test:storage", ("{REF_ATTACHMENT}_doc.txt", TempFile("source.txt", data)));

				Assert.Equal(data, Linked(channel, answer, "doc.txt.url"));
				// For FileSystem the link is a file URI whose local path lies in the IN folder of
				// dir, under a subfolder named by answer.Subject.
				if (storage == "FileSystem") Assert.StartsWith(Path.Combine(dir, "IN", answer.Subject), new Uri(Link(channel, answer, "doc.txt.url")).LocalPath);
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void StoredFileReplacesALongerOneOfTheSameName()
		{
			// SaveFile must truncate. The old file is 27 bytes, and writing the 5 bytes of "short"
			// over it without truncating would leave "shortger file stored before".
			string path = TempFile("entry.txt", Encoding.UTF8.GetBytes("a longer file stored before"));
			FileAdapter.SaveFile(path, new MemoryStream(Encoding.UTF8.GetBytes("short")));
			Assert.Equal("short", File.ReadAllText(path));
		}

		[Theory]
		[InlineData("FileSystem", "No")]
		[InlineData("UploadService", "Yes")]
		public void UnpackedEntriesAreStoredOneByOneThoseOfTheIgnoreMaskInDatabase(string storage, string savePack)
		{
			// Unpacking is on, and the pack itself is saved only when savePack is Yes. The ignore
			// mask \.xml$ is a regular expression: b.xml matches it and stays in the answer as
			// bytes, while a.txt does not match and becomes a link.
			var channel = Host.Start("urn:test:unpack", "Request", ("SMEV3CONS.CONTENT.STORAGE_TYPE", storage), ("SMEV3CONS.CONTENT.STORAGE_DIR", TempDir()),
				("SMEV3CONS.CONTENT.UNPACK.ENABLED", "Yes"), ("SMEV3CONS.CONTENT.SAVE_PACK.ENABLED", savePack), ("SMEV3CONS.CONTENT.STORAGE_TYPE.IGNORE_MASK", @"\.xml$"));
			try
			{
				byte[] text = Unique("entry"), xml = Encoding.UTF8.GetBytes("<x/>");
				var answer = SendAndWait(channel, "urn:test:unpack",
					("{REF_ATTACHMENT}_a.txt", TempFile("a.txt", text)),
					("{REF_ATTACHMENT_BASE64}_b.xml", Convert.ToBase64String(xml)),
					("{PACK_NAME}", "pack.zip"));

				// Expected names are a.txt.url and b.xml from the unpacked entries, response.xml
				// in every case, and pack.zip.url only when the pack is saved. Both lists are
				// sorted, so their order does not matter.
				var expected = new[] { "a.txt.url", "b.xml", "response.xml" }.Concat(savePack == "Yes" ? new[] { "pack.zip.url" } : new string[0]);
				Assert.Equal(expected.OrderBy(n => n), answer.Contents.Select(c => c.Name).OrderBy(n => n));
				Assert.Equal(text, Linked(channel, answer, "a.txt.url"));
				Assert.Equal(xml, Stored(channel, answer, "b.xml"));
				// The saved pack, fetched through its link, must still hold a.txt with the
				// original bytes.
				if (savePack == "Yes")
					using (var zip = ZipFile.Read(new MemoryStream(Linked(channel, answer, "pack.zip.url"))))
						Assert.Equal(text, Entry(zip, "a.txt"));
			}
			finally { Host.Close(channel); }
		}
	}
}
