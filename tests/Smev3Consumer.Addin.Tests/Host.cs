using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Linq;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Xunit;
using DAO = Allabex.RemoteMessaging.DAO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// Joins the channel as the host stand-in does: the shipped Web.config's appSettings, overridden per test.
	/// </summary>
	public static class Host
	{
		public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

		public static NameValueCollection Settings(params (string Key, string Value)[] overrides)
		{
			var values = new NameValueCollection();
			foreach (var add in XDocument.Load(Path.Combine(BaseDir, "Web.config")).Descendants("appSettings").Elements("add"))
				values[(string)add.Attribute("key")] = (string)add.Attribute("value");
			foreach (var (key, value) in overrides) values[key] = value;
			return values;
		}

		/// <summary>
		/// A channel as the host creates it, before any call to it.
		/// </summary>
		public static ServiceChannel New(params (string Key, string Value)[] overrides)
		{
			var service = new MessageService(Path.Combine(Path.GetTempPath(), "rms-tests"), null);
			return (ServiceChannel)ChannelHostBase.CreateRuntime(typeof(ServiceChannel).Assembly, Settings(overrides), service);
		}

		public static ServiceChannel Create(params (string Key, string Value)[] overrides)
		{
			var channel = New(overrides);
			channel.Repair();
			return channel;
		}

		/// <summary>
		/// A channel opened and running, polling only for answers to requests whose content root is ns|root
		/// (overrides may name another selector).
		/// </summary>
		public static ServiceChannel Start(string ns, string root, params (string Key, string Value)[] overrides)
		{
			var channel = Create(new[] { ("SMEV3CONS.SCAN.THREADS.SELECTOR", $"{ns}|{root}"), ("SMEV3CONS.SCAN.INTERVAL", "00:00:01") }.Concat(overrides).ToArray());
			channel.Open();
			channel.Run();
			return channel;
		}

		/// <summary>
		/// An incoming message for the channel, as the host's controller makes it from an HTTP request.
		/// </summary>
		public static Message NewMessage(ServiceChannel channel, string content, params (string Name, string Value)[] properties)
		{
			var msg = new Message("IN", "REQUEST", "MESSAGE") { Channel = channel.VirtAddress, Name = "SendRequest", From = "test" };
			foreach (var (name, value) in properties) msg.AddNewProperty(new MessageProperty { Name = name, Value = value });
			channel.SaveMessage(msg);
			channel.SaveMessageContent(new MessageContent(msg.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Type = "text/xml", Length = content.Length, Value = new StringReader(content) });
			return channel.GetMessage(msg.LINK);
		}

		public static Message Send(ServiceChannel channel, Message msg)
		{
			using (var token = new ReliableToken())
				return ((IChannelRuntime)channel).ReceiveMessage(msg, token);
		}

		public static string Content(ServiceChannel channel, Message msg, string name)
		{
			using (var mc = channel.GetMessageContent(msg.GetContent(name).LINK))
				return mc.Value.ReadToEnd();
		}

		/// <summary>
		/// Waits for the message correlated to link with the given name (the polled answer).
		/// </summary>
		public static Message WaitCorrelated(ServiceChannel channel, int link, string name, string status = "DELIVERED", int seconds = 30)
		{
			return Wait(channel, m => m.CorrLINK == link && m.Name == name && m.Status.Value == status, $"{name} ({status}) for message {link}", seconds);
		}

		/// <summary>
		/// Waits for a stored message that matches (the last one if several do).
		/// </summary>
		public static Message Wait(ServiceChannel channel, Expression<Func<DAO.Message, bool>> match, string what, int seconds = 30)
		{
			for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(500))
			{
				using (var query = channel.MessageDataAdapter.OpenQuery(null))
				{
					var found = query.OpenQuery<DAO.Message>().Where(match).OrderBy(m => m.LINK).Select(m => m.LINK).ToList();
					if (found.Count > 0) return channel.GetMessage(found.Last());
				}
			}
			throw new TimeoutException($"No {what} within {seconds} s.");
		}

		/// <summary>
		/// A port on 127.0.0.1 that nothing listens on now.
		/// </summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void Close(ServiceChannel channel)
		{
			((IChannelRuntime)channel).Close();
			channel.Dispose();
		}
	}
}
