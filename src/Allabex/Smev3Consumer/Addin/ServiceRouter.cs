using System;
using System.Net;

using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using Allabex.RemoteMessaging.Services.Web;


namespace Allabex.Smev3Consumer.Addin
{

	/// <summary>
	/// Маршрутизатор запросов.
	/// </summary>
	public sealed class ServiceRouter : ServiceRouterBase<ServiceChannel>
	{
		/// <summary>
		/// Adds two routes: a fixed "smev3-push" path for push notifications and a versioned
		/// service path, both served by ServiceController from its own namespace.
		/// </summary>
		public static new void RegisterEndpoints(RouteCollection routes)
		{
			if(routes == null) throw new ArgumentNullException("routes");

			routes.MapRoute(ServiceController.ControllerName+"Smev3Push", "smev3-push", new { controller=ServiceController.ControllerName, action=ServiceController.DefaultActionName }, new string[] { typeof(ServiceController).Namespace });
			// The "SID{#}" placeholder is swapped for SID and any trailing slash trimmed, so the
			// template always ends in "/{Action}/{Id}" with Id optional.
			routes.MapRoute(ServiceController.ControllerName, (@"service.ashx/SID{#}").Replace("SID{#}", SID).TrimEnd('/')+"/{Action}/{Id}", new { controller=ServiceController.ControllerName, action=ServiceController.DefaultActionName, Id=UrlParameter.Optional }, new string[] { typeof(ServiceController).Namespace });
		}
		/// <summary>
		/// Every request goes to a fresh ServiceController. Any exception is logged in full and
		/// returned as a 500 whose body is its message alone.
		/// </summary>
		protected override void RouteRequest(HttpContext httpContext)
		{
			if(httpContext == null) throw new ArgumentNullException("httpContext");

			try
			{
				IHttpHandler handler = new ServiceController();
				handler.ProcessRequest(httpContext);
			}
			catch(Exception error)
			{
				LogError(error);

				FinishRequest(httpContext, new HttpStatusResult(HttpStatusCode.InternalServerError, error.Message));
			}
		}
	}

}
