/*
 * Checks channel settings in two ways. SettingsValidator runs on a ChannelInfo built from the
 * channel description attribute and the shipped Web.config values with per-test overrides.
 * ServiceChannel.Open must refuse a bad poll selector. Each failure must name the offending key in
 * PropertyName. A last test ties the reported version and build date to the assembly version and
 * the assembly file's write time.
 */
using System;
using System.Reflection;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	public class SettingsTests
	{
		private static ChannelInfo Info(params (string, string)[] overrides) =>
			ChannelInfo.Create(typeof(ServiceChannelDescription).GetCustomAttribute<ChannelDescriptionAttribute>(), Host.Settings(overrides));

		private static void Validate(params (string, string)[] overrides) =>
			new SettingsValidator(new MessageService(System.IO.Path.GetTempPath(), null), Info(overrides)).ValidateSettings();

		[Fact]
		public void ShippedSettingsAreValid()
		{
			Validate();
			// A certificate value with a semicolon and a space passes validation. So does an S3
			// URL ending in a slash when both login and password are set.
			Validate(("SMEV3CONS.CERT_NUMBER", "5E3C0001;00AB 12"), ("SMEV3CONS.HTTPS3.URL", "http://127.0.0.1:5055/smev3/"), ("SMEV3CONS.HTTPS3.LOGIN", "test"), ("SMEV3CONS.HTTPS3.PASSWORD", "test"));
		}

		[Theory]
		[InlineData("SMEV3CONS.CERT_NUMBER", "", "", "", "SMEV3CONS.CERT_NUMBER")]
		[InlineData("SMEV3CONS.CERT_NUMBER", "5E3C-0001", "", "", "SMEV3CONS.CERT_NUMBER")]
		[InlineData("SMEV3CONS.HTTPS3.URL", "http://127.0.0.1:5055/smev3", "test", "test", "SMEV3CONS.HTTPS3.URL")]
		[InlineData("SMEV3CONS.HTTPS3.URL", "http://127.0.0.1:5055/smev3/", "", "test", "SMEV3CONS.HTTPS3.LOGIN")]
		[InlineData("SMEV3CONS.HTTPS3.URL", "http://127.0.0.1:5055/smev3/", "test", "", "SMEV3CONS.HTTPS3.PASSWORD")]
		public void EachBadSettingIsNamed(string key, string value, string s3Login, string s3Password, string named)
		{
			// Login and password are overridden on every row. In the last two rows the URL is
			// valid, so the empty one of the pair is the setting expected in PropertyName.
			var error = Assert.Throws<ChannelSettingsException>(() => Validate((key, value), ("SMEV3CONS.HTTPS3.LOGIN", s3Login), ("SMEV3CONS.HTTPS3.PASSWORD", s3Password)));
			Assert.Equal(named, error.PropertyName);
		}

		/// <summary>
		/// None of these rows is a well-formed list of namespace|root pairs: one has an empty root,
		/// one has no separator, and one has an empty namespace in its second entry.
		/// </summary>
		[Theory]
		[InlineData("urn:t|")]
		[InlineData("urn:t")]
		[InlineData("ALL;|Tag")]
		public void BadSelectorIsRefusedAtOpen(string selector)
		{
			using (var channel = Host.Create(("SMEV3CONS.SCAN.THREADS.SELECTOR", selector)))
			{
				var error = Assert.Throws<SettingsException>(() => channel.Open());
				Assert.Equal("SMEV3CONS.SCAN.THREADS.SELECTOR", error.PropertyName);
			}
		}

		[Fact]
		public void VersionAndBuildDateComeFromTheAssembly()
		{
			var version = ServiceVersion.Current;
			var assembly = typeof(ServiceVersion).Assembly.GetName().Version;
			Assert.Equal($"{assembly.Major}.{assembly.Minor}.{assembly.Build}", version.Version);
			// The build number is a day count from the start of 2000. That day must also match the
			// date the assembly file was last written.
			Assert.Equal(new DateTime(2000, 1, 1).AddDays(assembly.Build), version.GetDate());
			Assert.Equal(System.IO.File.GetLastWriteTime(typeof(ServiceVersion).Assembly.Location).Date, version.GetDate());
		}
	}
}
