/*
 * Reports the add-in assembly's version as Major.Minor.Build. Current builds a fresh instance on
 * each access, and GetDate reads Build as a day count added to a fixed base date.
 */
using System;
using System.Reflection;

using Allabex.RemoteMessaging.Services;

namespace Allabex.Smev3Consumer.Addin
{
	public sealed class ServiceVersion : ISidServiceVersion, IVersion
	{
		private ServiceVersion()
		{
			var asm = GetType().Assembly;
			var versionFile = asm.GetName().Version;
			Version = String.Format("{0}.{1}.{2}", versionFile.Major, versionFile.Minor, versionFile.Build);
		}

		public String Version { get; private set; }
		/// <summary>
		/// Cuts any text from " (" onward before parsing, so a value with a bracketed suffix still
		/// parses.
		/// </summary>
		public Version GetVersion() { var version = Current.Version; var index = version.IndexOf(" ("); if (index > -1) { version = version.Substring(0, index); } return new Version(version); }
		public DateTime GetDate() { var version = GetVersion(); var days = TimeSpan.FromDays(version.Build); return new DateTime(2000, 01, 01) + days; }

		public static ServiceVersion Current { get { return new ServiceVersion(); } }
	}
}
