/*
 * Web application entry for the consumer. It sets two Npgsql compatibility switches once, adds the
 * service endpoints after the base routes, and closes the channel runtime after the base shutdown.
 */
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.RemoteMessaging.Services.Web;
using System;
using System.Web.Routing;

namespace Allabex.Smev3Consumer.Addin
{
	public class WebApplication : ServiceApplicationBase
	{
		/// <summary>
		/// Runs once before the type is first used, so the switches are set before database work
		/// that goes through this application starts.
		/// </summary>
		static WebApplication()
		{
			AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
			AppContext.SetSwitch("Npgsql.DisableDateTimeInfinityConversions", true);
		}

		protected override void RegisterRoutes(RouteCollection routes)
		{
			base.RegisterRoutes(routes);
			ServiceRouter.RegisterEndpoints(routes);
		}

		protected override void Application_End()
		{
			base.Application_End();
			((IChannelRuntime)Channel).Close();
		}
	}
}
