// Stand-in for the routing host's web part (Allabex.RemoteMessaging.Services.Web): the ASP.NET application
// that creates, opens and runs the channel from Web.config, and the controller that turns HTTP requests
// into messages for the channel and reads stored messages back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Logging;

namespace Allabex.RemoteMessaging.Services.Web
{
	/// <summary>
	/// Веб-приложение хоста: при старте создает канал по описанию в сборке приложения и appSettings,
	/// создает схему БД при ее отсутствии, открывает и запускает канал, регистрирует маршруты.
	/// </summary>
	public abstract class ServiceApplicationBase : HttpApplication
	{
		public static ChannelRuntimeBase Channel { get; private set; }

		protected void Application_Start()
		{
			var values = WebConfigurationManager.AppSettings;
			Type type = GetType();
			while (type.BaseType != typeof(ServiceApplicationBase)) type = type.BaseType;

			var service = new MessageService(Path.Combine(Path.GetTempPath(), "rms-" + values["SID"]), values["WebProxy"]);
			Channel = (ChannelRuntimeBase)ChannelHostBase.CreateRuntime(type.Assembly, values, service);
			ServiceRouterBase.SID = values["SID"];
			try
			{
				Channel.Database.CreateOrUpdateSchema();
				Channel.Open();
				Channel.Run();
			}
			catch (Exception error)
			{
				Channel.SetError(error);
			}
			RegisterRoutes(RouteTable.Routes);
		}

		protected virtual void RegisterRoutes(RouteCollection routes)
		{
			routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
		}

		protected virtual void Application_End()
		{
			Log.Write("INFO", Channel?.VirtAddress, "Завершение веб-приложения.");
		}
	}

	/// <summary>
	/// Адрес канала в маршрутах, общий для всех обработчиков.
	/// </summary>
	public abstract class ServiceRouterBase
	{
		public static string SID { get; set; }
	}

	/// <summary>
	/// Обработчик запросов канала.
	/// </summary>
	public abstract class ServiceRouterBase<T> : ServiceRouterBase, IHttpHandler where T : ChannelRuntimeBase
	{
		public bool IsReusable => false;

		public void ProcessRequest(HttpContext context) => RouteRequest(context);

		protected abstract void RouteRequest(HttpContext httpContext);

		protected void LogError(Exception error) => Log.Write("ERROR", SID, error.ToString());

		protected void FinishRequest(HttpContext httpContext, HttpStatusResult result)
		{
			result.Write(new HttpResponseWrapper(httpContext.Response));
		}
	}

	/// <summary>
	/// Ответ с кодом состояния HTTP и текстом.
	/// </summary>
	public class HttpStatusResult : ActionResult
	{
		public HttpStatusResult(HttpStatusCode statusCode, string text, string contentType = "text/plain")
		{
			StatusCode = statusCode;
			Text = text;
			ContentType = contentType;
		}

		public HttpStatusCode StatusCode { get; }
		public string Text { get; }
		public string ContentType { get; }

		public override void ExecuteResult(ControllerContext context) => Write(context.HttpContext.Response);

		public void Write(HttpResponseBase response)
		{
			response.StatusCode = (int)StatusCode;
			response.ContentType = ContentType;
			response.ContentEncoding = Encoding.UTF8;
			response.Write(Text);
		}
	}

	/// <summary>
	/// Контроллер канала: POST {Action} передает тело запроса каналу как контент {MESSAGE_PRIMARY_CONTENT}
	/// сообщения с именем Action (параметры строки запроса становятся свойствами) и возвращает контент
	/// ответа канала; GET {Action}/{Id} возвращает сообщение Id и связанные с ним сообщения; GET без Id —
	/// состояние канала.
	/// </summary>
	public class ServiceController : Controller, IHttpHandler
	{
		public const string ControllerName = "Service";
		public const string DefaultActionName = "Index";

		bool IHttpHandler.IsReusable => false;

		void IHttpHandler.ProcessRequest(HttpContext context)
		{
			var httpContext = new HttpContextWrapper(context);
			RouteData routeData = RouteTable.Routes.GetRouteData(httpContext) ?? new RouteData();
			if (!routeData.Values.ContainsKey("action")) routeData.Values["action"] = DefaultActionName;
			((IController)this).Execute(new RequestContext(httpContext, routeData));
		}

		protected override void HandleUnknownAction(string actionName)
		{
			var channel = ServiceApplicationBase.Channel;
			HttpStatusResult result;
			if (Request.HttpMethod == "POST")
				result = Receive(channel, actionName);
			else if (int.TryParse(RouteData.Values["Id"] as string, out int id))
				result = new HttpStatusResult(HttpStatusCode.OK, ToXml(channel, channel.GetMessage(id)).ToString(), "text/xml");
			else
				result = new HttpStatusResult(HttpStatusCode.OK, new XElement("Channel", new XAttribute("VirtAddress", channel.VirtAddress),
					new XAttribute("Online", channel.Info.Online), channel.Info.LastError?.Message).ToString(), "text/xml");
			result.ExecuteResult(ControllerContext);
		}

		private HttpStatusResult Receive(ChannelRuntimeBase channel, string actionName)
		{
			var msg = new Message("IN", "REQUEST", "MESSAGE") { Channel = channel.VirtAddress, Name = actionName, From = Request.UserHostAddress ?? "HTTP" };
			foreach (string key in Request.QueryString.AllKeys.Where(k => k != null))
				msg.AddNewProperty(new MessageProperty { Name = key, Value = Request.QueryString[key] });
			channel.SaveMessage(msg);

			string body;
			using (var reader = new StreamReader(Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
			channel.SaveMessageContent(new MessageContent(msg.LINK) { Name = "{MESSAGE_PRIMARY_CONTENT}", Type = Request.ContentType, Length = body.Length, Value = new StringReader(body) });
			msg = channel.GetMessage(msg.LINK);

			Response.AppendHeader("X-Message-Link", msg.LINK.ToString());
			using (var token = new ReliableToken())
			{
				Message result = ((IChannelRuntime)channel).ReceiveMessage(msg, token);
				if (result == null) return new HttpStatusResult(HttpStatusCode.Accepted, "");
				Response.AppendHeader("X-Response-Link", result.LINK.ToString());
				var content = result.Contents.LastOrDefault();
				if (content == null) return new HttpStatusResult(HttpStatusCode.OK, "");
				using (var mc = channel.GetMessageContent(content.LINK))
					return new HttpStatusResult(HttpStatusCode.OK, mc.Value.ReadToEnd(), "text/xml");
			}
		}

		/// <summary>
		/// Сообщение со свойствами, контентами и сообщениями, связанными с ним по CorrLINK.
		/// </summary>
		private static XElement ToXml(ChannelRuntimeBase channel, Message msg)
		{
			var xml = new XElement("Message",
				new XAttribute("LINK", msg.LINK), new XAttribute("Name", msg.Name ?? ""), new XAttribute("Subject", msg.Subject ?? ""),
				new XAttribute("Direction", msg.Direction ?? ""), new XAttribute("Status", msg.Status.Value ?? ""), new XAttribute("CorrLINK", msg.CorrLINK?.ToString() ?? ""),
				msg.Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Name), p.Value)),
				msg.Contents.Select(c =>
				{
					using (var mc = channel.GetMessageContent(c.LINK))
						return new XElement("Content", new XAttribute("Name", c.Name ?? ""), new XAttribute("Type", c.Type ?? ""), mc.Value.ReadToEnd());
				}));
			if (msg.Status.Info != null) xml.Add(new XElement("StatusInfo", msg.Status.Info));
			using (var query = channel.MessageDataAdapter.OpenQuery(null))
				foreach (var link in query.OpenQuery<DAO.Message>().Where(m => m.CorrLINK == msg.LINK).Select(m => m.LINK).ToList())
					xml.Add(ToXml(channel, channel.GetMessage(link)));
			return xml;
		}
	}
}
