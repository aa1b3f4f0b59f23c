/*
 * Checks how a consumer channel signs outgoing messages, first through the remote signing service
 * and then with the certificate serial a message names. Each test starts a channel with its own
 * settings, sends a message, and closes the channel in a finally block. The first test reads the
 * calls recorded on WcfCryptoServiceClient. The second checks that a serial missing from the
 * settings list is rejected.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.WinCrypto;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// Signing of envelopes and attachments: through the signing service, and the certificate a message names.
	/// </summary>
	public class SigningTests
	{
		[Fact]
		public void SigningServiceSignsTheEnvelopesAndHashesAndSignsTheAttachments()
		{
			var channel = Host.Start("urn:test:crypto", "Request", ("SMEV3CONS.CRYPTO_SERVICE.ENABLED", "Yes"), ("SMEV3CONS.CRYPTO_SERVICE.URL", "net.tcp://127.0.0.1:7502"), ("SMEV3CONS.CERT_NUMBER", "5E3C0001;0BAD"));
			try
			{
				// Empties the static call log so that only calls made by this send are checked.
				while (WcfCryptoServiceClient.Calls.TryDequeue(out _)) { }
				string text = "signed by the service " + Guid.NewGuid();
				var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:crypto\"/>", ("{REF_ATTACHMENT_TEXT}_note.txt", text));
				Host.Send(channel, msg);
				Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");

				var calls = WcfCryptoServiceClient.Calls.ToArray();
				// Each recorded call starts with its operation name. Distinct and OrderBy make the
				// check independent of how many times each operation ran and in what order.
				Assert.Equal(new[] { "GetHash", "SignMessage", "SignSmevMessage" }, calls.Select(c => c.Split(' ')[0]).Distinct().OrderBy(c => c));
				// Every call used the first serial in the settings list and the configured URL.
				Assert.All(calls, c => Assert.EndsWith(" 5E3C0001 net.tcp://127.0.0.1:7502", c));

				var request = new XmlDocument();
				request.LoadXml(Host.Content(channel, channel.GetMessage(msg.LINK), "request.xml"));
				byte[] data = Encoding.UTF8.GetBytes(text);
				using (var sha = SHA256.Create())
					Assert.Equal(Convert.ToBase64String(sha.ComputeHash(data)), request.SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='Hash']").InnerText);
				// The content is detached, so Decode pairs the signature with the attachment's own
				// bytes. CheckSignature(true) verifies only the signature, not the certificate
				// chain.
				var cms = new SignedCms(new ContentInfo(data), true);
				cms.Decode(Convert.FromBase64String(request.SelectSingleNode("//*[local-name()='RefAttachmentHeader']/*[local-name()='SignaturePKCS7']").InnerText));
				cms.CheckSignature(true);

				// The service is asked for the certificate the message names (one it does not hold here).
				var named = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:crypto\"/>", ("{SMEV3CONS.CERT_NUMBER}", "0BAD"));
				Assert.Contains("0BAD", Assert.Throws<InvalidOperationException>(() => Host.Send(channel, named)).Message);
			}
			finally { Host.Close(channel); }
		}

		[Theory]
		[InlineData("5E3C0001", true)]
		[InlineData("5E3C0002", false)]
		public void MessageSignsWithTheCertificateItNamesOnlyIfTheSettingsListIt(string serial, bool listed)
		{
			var channel = Host.Start("urn:test:cert", "Request", ("SMEV3CONS.CERT_NUMBER", "0BAD;5E3C0001"));
			try
			{
				// Settings list "0BAD;5E3C0001", so 5E3C0001 is accepted and 5E3C0002 is not.
				var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:cert\"/>", ("{SMEV3CONS.CERT_NUMBER}", serial));
				if (listed)
				{
					Assert.Equal("COMPLETED", Host.Send(channel, msg).Status.Value);
					Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
				}
				else
				{
					// A rejected serial is reported against the setting's name, and the stored
					// message is left with status ERROR.
					var error = Assert.Throws<ChannelSettingsException>(() => Host.Send(channel, msg));
					Assert.Equal("SMEV3CONS.CERT_NUMBER", error.PropertyName);
					Assert.Equal("ERROR", channel.GetMessage(msg.LINK).Status.Value);
				}
			}
			finally { Host.Close(channel); }
		}
	}
}
