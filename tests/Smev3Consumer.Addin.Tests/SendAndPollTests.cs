/*
 * Sends requests through a running channel to the configured gateway and follows them to the
 * polled answer. The main test checks the returned SendRequestResponse and the stored request it
 * correlates to, including the signed request.xml. It then waits for the GetResponseResponse
 * carrying the same Subject. The other tests check that a gateway fault ends in an exception and
 * an ERROR status, and that Stop and Run turn polling off and on.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Channels;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// Send and poll through the channel against the gateway replacement on this machine.
	/// </summary>
	public class SendAndPollTests
	{
		[Fact]
		public void RequestIsSentSignedAndItsAnswerIsPolledStoredAndHandedOn()
		{
			var channel = Host.Start("urn:test:send", "Request");
			try
			{
				// The {TEST_MESSAGE} property set to Yes must add a TestMessage element to the
				// sent request.xml.
				var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:send\"><r:Value>42</r:Value></r:Request>", ("{TEST_MESSAGE}", "Yes"));
				var resp = Host.Send(channel, msg);

				Assert.Equal("SendRequestResponse", resp.Name);
				// ToByteArray stores the third GUID field little-endian, so byte 7 is its high
				// byte and its top four bits are the version. A Subject like "...-11ed-..." gives
				// 0x11 >> 4 = 1.
				Assert.Equal(1, Guid.Parse(resp.Subject).ToByteArray()[7] >> 4); // a time-based (version 1) MessageID
				Assert.Equal("COMPLETED", resp.Status.Value);
				Assert.Contains("SendRequestResponse", Host.Content(channel, resp, "response.xml"));
				Assert.Contains(resp.Properties, p => p.Name == "HttpHeader.Content-Type");

				var sent = channel.GetMessage(msg.LINK);
				Assert.Equal("SendRequestRequest", sent.Name);
				Assert.Equal(resp.Subject, sent.Subject);
				Assert.Equal(sent.LINK, resp.CorrLINK);
				var request = new XmlDocument();
				request.LoadXml(Host.Content(channel, sent, "request.xml"));
				Assert.NotNull(request.SelectSingleNode("//*[local-name()='CallerInformationSystemSignature']/*[local-name()='Signature']"));
				Assert.NotNull(request.SelectSingleNode("//*[local-name()='TestMessage']"));
				// After sending, the stored request no longer holds the primary content; it holds
				// request.xml instead.
				Assert.Null(sent.FindContent("{MESSAGE_PRIMARY_CONTENT}"));

				var answer = Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
				Assert.Equal(resp.Subject, answer.Subject);
				Assert.Contains("42", Host.Content(channel, answer, "response.xml"));
				Assert.Contains(channel.GetMessage(msg.LINK).Properties, p => p.Name.StartsWith("StatusCategory_") && p.Value == "requestIsAcceptedBySmev");
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void FaultFromTheGatewayMarksTheMessageError()
		{
			var channel = Host.Start("urn:test:fault", "Request");
			try
			{
				string id = Guid.NewGuid().ToString();
				Host.Send(channel, Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:fault\"/>", ("MessageId", id)));
				// The gateway refuses a second request with the same MessageID.
				var again = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:fault\"/>", ("MessageId", id));
				var error = Assert.Throws<InvalidOperationException>(() => Host.Send(channel, again));
				Assert.Contains("Fault", error.Message);
				Assert.Equal("ERROR", channel.GetMessage(again.LINK).Status.Value);
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void StopEndsPollingAndRunStartsItAgain()
		{
			var stopped = Host.Start("urn:test:stop", "Request");
			// The sender polls another namespace, so the answer to its urn:test:stop request can
			// be polled only by the stopped channel. Both channels are built from the same
			// settings, so that answer is found correlated to the sender's message.
			var sender = Host.Start("urn:test:other", "Request");
			try
			{
				((IChannelRuntime)stopped).Stop();
				var msg = Host.NewMessage(sender, "<r:Request xmlns:r=\"urn:test:stop\"/>");
				Host.Send(sender, msg);
				// Five seconds without an answer stands for polling being off. After Run, the
				// answer must arrive within the default 30 s.
				Assert.Throws<TimeoutException>(() => Host.WaitCorrelated(sender, msg.LINK, "GetResponseResponse", seconds: 5));

				stopped.Run();
				Host.WaitCorrelated(sender, msg.LINK, "GetResponseResponse");
			}
			finally
			{
				Host.Close(stopped);
				Host.Close(sender);
			}
		}
	}
}
