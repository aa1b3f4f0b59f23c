/*
 * Runs full send-and-poll cycles under different poll settings. Each test starts one or two
 * channels through Host.Start, sends a request whose content root matches a selector, and waits
 * for the polled GetResponseResponse in the message store. Tests that inspect wire traffic point
 * RealAddress at a GatewayProxy, which records each POST and relays it to the configured gateway.
 * The assertions can then read SOAPAction headers and bodies after the cycle. The proxy's using
 * block encloses the try/finally, so the channel is closed before the proxy stops listening.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// The modes of the poll: threads per selector, answers with no request, UNP, stored namespaces, extra headers.
	/// </summary>
	public class PollModesTests
	{
		[Fact]
		public void EachSelectorPairIsPolled()
		{
			// Host.Start appends these overrides after its own selector, and the last value set in
			// the settings collection wins. Both pairs here therefore replace the single default
			// pair, with two poll threads configured.
			var channel = Host.Start("urn:test:sel1", "Request", ("SMEV3CONS.SCAN.THREADS.SELECTOR", "urn:test:sel1|Request;urn:test:sel2|Request"), ("SMEV3CONS.SCAN.THREADS", "2"));
			try
			{
				var first = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:sel1\"/>");
				var second = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:sel2\"/>");
				Host.Send(channel, first);
				Host.Send(channel, second);

				Host.WaitCorrelated(channel, first.LINK, "GetResponseResponse");
				Host.WaitCorrelated(channel, second.LINK, "GetResponseResponse");
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void ReceiveAllKeepsAnAnswerWhoseRequestWasSentByAnotherChannel()
		{
			// The sender polls only urn:test:all-other, so the answer to its urn:test:all request
			// can be taken only by the receiving channel.
			var sender = Host.Start("urn:test:all-other", "Request");
			var receiver = Host.Start("urn:test:all", "Request", ("VirtAddress", "SMEV3ALL"), ("SMEV3CONS.SMEV.RECEIVE_ALL.ENABLED", "Yes"));
			try
			{
				var msg = Host.NewMessage(sender, "<r:Request xmlns:r=\"urn:test:all\"><r:Value>for all</r:Value></r:Request>");
				string subject = Host.Send(sender, msg).Subject;

				// The answer has no local request to correlate with. It is therefore found by
				// channel, name and the Subject the send returned, and only once its response.xml
				// is stored.
				var answer = Host.Wait(receiver, m => m.Channel == "SMEV3ALL" && m.Name == "GetResponseResponse" && m.Subject == subject && m.Contents.Any(c => c.Name == "response.xml"), "answer to " + subject);
				Assert.Null(answer.CorrLINK);
				Assert.Equal("COMPLETED", answer.Status.Value);
				Assert.Contains("for all", Host.Content(receiver, answer, "response.xml"));
			}
			finally
			{
				Host.Close(sender);
				Host.Close(receiver);
			}
		}

		[Fact]
		public void UnpRequestWaitsIsPolledByItsIdAndCompletesOnTheAnswer()
		{
			using (var proxy = new GatewayProxy())
			{
				// With UNP.READY set, the sent request stays WAITING and is later polled by its
				// own MessageID, as the GetResponse body checked below shows.
				var channel = Host.Start("urn:test:unp", "Request", ("RealAddress", proxy.Url), ("VirtAddress", "SMEV3UNP"), ("SMEV3CONS.UNP.READY", "Yes"));
				try
				{
					var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:unp\" senderIdentifier=\"AB1234\"><r:Value>unp</r:Value></r:Request>");
					string subject = Host.Send(channel, msg).Subject;
					var sent = channel.GetMessage(msg.LINK);
					Assert.Equal("WAITING", sent.Status.Value);
					// The senderIdentifier attribute of the content root is copied into a property
					// of the stored request. It is sent again, next to messageID, in the
					// GetResponse call.
					Assert.Equal("AB1234", sent.GetProperty("senderIdentifier").Value);

					var answer = Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
					Assert.Contains("unp", Host.Content(channel, answer, "response.xml"));
					Assert.Equal("COMPLETED", channel.GetMessage(msg.LINK).Status.Value);
					Assert.Contains(proxy.Posts, p => p.Headers["SOAPAction"] == "urn:GetResponse" && p.Body.Contains($"messageID=\"{subject}\" senderIdentifier=\"AB1234\""));
				}
				finally { Host.Close(channel); }
			}
		}

		[Fact]
		public void UnpRequestPastItsTimeoutGetsTheTimeoutFaultAsItsAnswer()
		{
			// A timeout of 00:00:00 makes the request overdue at once, so the answer the test
			// waits for is the timeout fault.
			var channel = Host.Start("urn:test:unp-timeout", "Request", ("VirtAddress", "SMEV3UNP"), ("SMEV3CONS.UNP.READY", "Yes"), ("SMEV3CONS.UNP.TIMEOUT", "00:00:00"));
			try
			{
				var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:unp-timeout\"/>");
				Host.Send(channel, msg);

				var fault = Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
				Assert.Contains("KS-R804", Host.Content(channel, fault, "response.xml"));
				Assert.Equal("COMPLETED", channel.GetMessage(msg.LINK).Status.Value);
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void SaveNamespaceStoresTheContentNamespaceAndVersionOnRequestAndAnswer()
		{
			// Here the namespace "urn:test:savens/1.0.2" must be stored as NAMESPACE with value
			// "urn:test:savens" and format "1.0.2", on both the request and its answer.
			var channel = Host.Start("urn:test:savens/1.0.2", "Request", ("SMEV3CONS.SAVE.NAMESPACE", "Yes"));
			try
			{
				var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:savens/1.0.2\"/>");
				Host.Send(channel, msg);
				var answer = Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");

				foreach (var stored in new[] { channel.GetMessage(msg.LINK), answer })
				{
					var property = stored.GetProperty("NAMESPACE");
					Assert.Equal("urn:test:savens", property.Value);
					Assert.Equal("1.0.2", property.Format);
				}
			}
			finally { Host.Close(channel); }
		}

		[Fact]
		public void HeadersSettingIsAddedToEachCall()
		{
			using (var proxy = new GatewayProxy())
			{
				// The value is backslash-separated name/value pairs. This one yields X-Smev-One: 1
				// and X-Smev-Two: two, which must appear on every recorded call.
				var channel = Host.Start("urn:test:headers", "Request", ("RealAddress", proxy.Url), ("SMEV3CONS.HEADERS", "X-Smev-One\\1\\X-Smev-Two\\two"));
				try
				{
					var msg = Host.NewMessage(channel, "<r:Request xmlns:r=\"urn:test:headers\"/>");
					Host.Send(channel, msg);
					Host.WaitCorrelated(channel, msg.LINK, "GetResponseResponse");
					// Ack posts may still be in flight when the answer is found. This loop
					// therefore waits up to 10 s, checking every 200 ms, for at least two recorded
					// Acks before the checks.
					for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until && proxy.Posts.Count(p => p.Headers["SOAPAction"] == "urn:Ack") < 2; Thread.Sleep(200)) { }

					// Taken distinct and sorted, the recorded actions must be exactly these three,
					// so any other call through the proxy fails the test.
					Assert.Equal(new[] { "urn:Ack", "urn:GetResponse", "urn:SendRequest" }, proxy.Posts.Select(p => p.Headers["SOAPAction"]).Distinct().OrderBy(a => a));
					Assert.All(proxy.Posts, p => Assert.Equal(("1", "two"), (p.Headers["X-Smev-One"], p.Headers["X-Smev-Two"])));
				}
				finally { Host.Close(channel); }
			}
		}

		/// <summary>
		/// Stands between the channel and the gateway replacement: records each POST and relays it.
		/// </summary>
		private sealed class GatewayProxy : IDisposable
		{
			private readonly HttpListener listener = new HttpListener();
			private readonly string gateway = new Uri(Host.Settings()["RealAddress"]).GetLeftPart(UriPartial.Authority);

			public GatewayProxy()
			{
				int port = Host.FreePort();
				listener.Prefixes.Add($"http://127.0.0.1:{port}/");
				listener.Start();
				// The proxy URL uses the same path as RealAddress on the proxy's own port, so the
				// channel's calls keep their path and only the authority changes.
				Url = $"http://127.0.0.1:{port}{new Uri(Host.Settings()["RealAddress"]).AbsolutePath}";
				// A background thread does not keep the test process alive if Dispose is never
				// reached.
				new Thread(Serve) { IsBackground = true }.Start();
			}

			public string Url { get; }
			public ConcurrentQueue<(NameValueCollection Headers, string Body)> Posts { get; } = new ConcurrentQueue<(NameValueCollection, string)>();

			private void Serve()
			{
				while (true)
				{
					HttpListenerContext context;
					// GetContext throws once Dispose closes the listener, which is how this loop
					// ends.
					try { context = listener.GetContext(); }
					catch (Exception) { return; }
					// Relaying on the thread pool lets the loop accept the next call while a
					// gateway answer is still pending.
					ThreadPool.QueueUserWorkItem(_ => Relay(context));
				}
			}

			private void Relay(HttpListenerContext context)
			{
				var request = context.Request;
				byte[] body;
				using (var ms = new MemoryStream())
				{
					// The body is read into memory once because it is both recorded and forwarded.
					request.InputStream.CopyTo(ms);
					body = ms.ToArray();
				}
				// Only POSTs are recorded, so Posts holds just the SOAP calls the assertions look
				// for.
				if (request.HttpMethod == "POST")
					Posts.Enqueue((new NameValueCollection(request.Headers), Encoding.UTF8.GetString(body)));

				var forward = (HttpWebRequest)WebRequest.Create(gateway + request.Url.PathAndQuery);
				forward.Method = request.HttpMethod;
				// Of the incoming headers, only SOAPAction and, for POST, Content-Type are copied
				// to the forwarded request.
				forward.Headers["SOAPAction"] = request.Headers["SOAPAction"];
				if (request.HttpMethod == "POST")
				{
					forward.ContentType = request.ContentType;
					using (var stream = forward.GetRequestStream())
						stream.Write(body, 0, body.Length);
				}
				HttpWebResponse answer;
				try { answer = (HttpWebResponse)forward.GetResponse(); }
				catch (WebException error) when (error.Response != null) { answer = (HttpWebResponse)error.Response; }
				using (answer)
				using (var stream = answer.GetResponseStream())
				{
					context.Response.StatusCode = (int)answer.StatusCode;
					context.Response.ContentType = answer.ContentType;
					stream.CopyTo(context.Response.OutputStream);
				}
				// Closing the response completes the call on the channel's side once the gateway's
				// body has been copied.
				context.Response.Close();
			}

			public void Dispose()
			{
				listener.Close();
			}
		}
	}
}
