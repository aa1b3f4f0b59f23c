using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.Routing;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Config;
using Allabex.RemoteMessaging.Services.Web;
using Allabex.Smev3Consumer.Addin.Config;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// The web application: its routes, the router's errors and the settings it reads from Web.config. Each test runs in
	/// an ASP.NET application domain (as the web server makes it) whose root holds the Web.config.
	/// </summary>
	public class WebApplicationTests
	{
		private static string ShippedWebConfig() => File.ReadAllText(Path.Combine(Host.BaseDir, "Web.config"));

		[Fact]
		public void RoutesReachTheServiceControllerUnderTheSid()
		{
			using (var web = new WebRoot(ShippedWebConfig()))
			{
				string sid = Host.Settings()["SID"];
				string ns = typeof(ServiceController).Namespace;
				Assert.Equal(new[] { "Service", "Index", null, ns }, web.Domain.Route(sid, "smev3-push"));
				Assert.Equal(new[] { "Service", "SendRequest", "", ns }, web.Domain.Route(sid, $"service.ashx/{sid}/SendRequest"));
				Assert.Equal(new[] { "Service", "Message", "7", ns }, web.Domain.Route(sid, $"service.ashx/{sid}/Message/7"));
				Assert.Null(web.Domain.Route(sid, "service.ashx/SID0002/SendRequest"));
			}
		}

		[Fact]
		public void RouterAnswersAnErrorWith500AndItsMessageOnly()
		{
			using (var web = new WebRoot(ShippedWebConfig()))
			{
				var (status, body) = web.Domain.Process("http://localhost/service.ashx/SID0001");
				Assert.Equal(500, status);
				Assert.Matches(@"^Object reference not set to an instance of an object\.?$", body);
			}
		}

		[Fact]
		public void WebConfigReadsDebugAuthenticationAndAdministrator()
		{
			using (var web = new WebRoot(ShippedWebConfig()))
				Assert.Equal(new[] { "True", "False", "admin:admin" }, web.Domain.ReadWebConfig());
		}

		[Fact]
		public void MalformedAdministratorIsAConfigError()
		{
			var config = XDocument.Parse(ShippedWebConfig());
			foreach (var add in config.Descendants("add"))
				if ((string)add.Attribute("key") == "Administrator") add.SetAttributeValue("value", "admin");
			using (var web = new WebRoot(config.ToString()))
			{
				var error = web.Domain.ReadWebConfig();
				Assert.Equal(typeof(ConfigException).FullName, error[0]);
				Assert.Contains("Administrator=\"admin\"", error[1]);
			}
		}

		/// <summary>
		/// A web application root (Web.config, bin/ with this assembly) and its ASP.NET application domain.
		/// </summary>
		private sealed class WebRoot : IDisposable
		{
			private readonly string root = Path.Combine(Path.GetTempPath(), "smev3-web-" + Guid.NewGuid().ToString("N"));
			private readonly AppDomain domain;

			public WebRoot(string webConfig)
			{
				Directory.CreateDirectory(Path.Combine(root, "bin"));
				File.WriteAllText(Path.Combine(root, "Web.config"), webConfig);
				string assembly = typeof(WebDomain).Assembly.Location;
				File.Copy(assembly, Path.Combine(root, "bin", Path.GetFileName(assembly)));
				Domain = (WebDomain)ApplicationHost.CreateApplicationHost(typeof(WebDomain), "/", root);
				domain = Domain.Start(Host.BaseDir);
			}

			public WebDomain Domain { get; }

			public void Dispose()
			{
				AppDomain.Unload(domain);
				Directory.Delete(root, true);
			}
		}

		/// <summary>
		/// Runs in the ASP.NET application domain.
		/// </summary>
		public sealed class WebDomain : MarshalByRefObject
		{
			/// <summary>
			/// The add-in and its references load from the test's own folder (bin/ holds only this assembly).
			/// </summary>
			public AppDomain Start(string baseDir)
			{
				AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
				{
					string path = Path.Combine(baseDir, new AssemblyName(e.Name).Name + ".dll");
					return File.Exists(path) ? Assembly.LoadFrom(path) : null;
				};
				return AppDomain.CurrentDomain;
			}

			/// <summary>
			/// Controller, action, Id and namespaces of the route the application registers for the page (a path under
			/// the root), or null.
			/// </summary>
			public string[] Route(string sid, string page)
			{
				ServiceRouterBase.SID = sid;
				var routes = new RouteCollection();
				new Application().Register(routes);
				var data = routes.GetRouteData(new HttpContextWrapper(new HttpContext(new SimpleWorkerRequest(page, "", TextWriter.Null))));
				return data == null ? null : new[] { (string)data.Values["controller"], (string)data.Values["action"], data.Values["Id"]?.ToString(), string.Join(";", (string[])data.DataTokens["Namespaces"]) };
			}

			public (int Status, string Body) Process(string url)
			{
				var body = new StringWriter();
				var context = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(body));
				((IHttpHandler)new ServiceRouter()).ProcessRequest(context);
				return (context.Response.StatusCode, body.ToString());
			}

			/// <summary>
			/// Debug, authentication required and Administrator as WebConfig reads them during a request, or the type
			/// and text of its error (the host's exceptions do not cross application domains).
			/// </summary>
			public string[] ReadWebConfig()
			{
				HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
				try
				{
					var config = WebConfig.Open();
					return new[] { config.DebugEnabled.ToString(), config.AuthenticationRequired.ToString(), config.Administrator.Login + ":" + config.Administrator.Password };
				}
				catch (Exception error)
				{
					return new[] { error.GetType().FullName, error.Message };
				}
			}

			private sealed class Application : WebApplication
			{
				public void Register(RouteCollection routes) => RegisterRoutes(routes);
			}
		}
	}
}
