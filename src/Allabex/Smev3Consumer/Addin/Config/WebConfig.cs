/*
 * Reads the web application's root configuration file on first use and keeps it in one shared
 * instance. It exposes whether debug compilation is on, whether any authentication mode is set,
 * and the Administrator credential parsed from appSettings.
 */
using System;
using System.Configuration;
using System.Web.Configuration;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services.Config;

namespace Allabex.Smev3Consumer.Addin.Config
{
	public class WebConfig : IConfigFileSettings
	{
		private System.Configuration.Configuration configuration;
		private SystemWebSectionGroup systemWebSettings;

		private static WebConfig webConfig = null;

		private WebConfig()
		{
			this.configuration = WebConfigurationManager.OpenWebConfiguration("~/");
			this.systemWebSettings = (SystemWebSectionGroup)this.configuration.GetSectionGroup("system.web");
		}

		public bool DebugEnabled => this.systemWebSettings.Compilation.Debug;

		public bool AuthenticationRequired => systemWebSettings.Authentication.Mode != AuthenticationMode.None;

		public CredentialInfo Administrator
		{
			get
			{
				KeyValueConfigurationElement element = this.configuration.AppSettings.Settings["Administrator"];
				// A missing Administrator key gives an empty CredentialInfo rather than an error.
				if (element == null) return new CredentialInfo();
				try
				{
					return CredentialInfo.Parse(element.Value);
				}
				catch (Exception ex)
				{
					// A value that fails to parse is reported with both the raw value and the
					// configuration file path.
					throw new ConfigException(string.Format("Некорректное значения св-ва Administrator=\"{0}\" в файле конфигурации \"{1}\".", element.Value,
						this.configuration.FilePath), ex);
				}
			}
		}

		/// <summary>
		/// Creates the instance on the first call and returns the same object afterwards; the
		/// configuration is read only once, at that point.
		/// </summary>
		public static WebConfig Open()
		{
			if (webConfig == null)
				webConfig = new WebConfig();
			return webConfig;
		}


	}
}
