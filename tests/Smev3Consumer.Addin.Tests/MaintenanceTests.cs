/*
 * Drives the channel's maintenance calls against PostgreSQL and the configured gateway. Sql runs
 * one statement on the MSGBOX.CONNECTION database, so a test can create and drop a private schema
 * around a channel. The outage test points either the gateway address or the database connection
 * at a port nothing listens on. TryConnect, Ping and CheckState must then all fail and leave
 * Info.Online false.
 */
using System;
using System.Linq;
using Allabex.RemoteMessaging;
using NHibernate;
using Npgsql;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	/// <summary>
	/// The host's maintenance calls: CheckState, Repair, Ping, TryConnect.
	/// </summary>
	public class MaintenanceTests
	{
		private static void Sql(string sql)
		{
			using (var connection = new NpgsqlConnection(Host.Settings()["MSGBOX.CONNECTION"]))
			using (var command = new NpgsqlCommand(sql, connection))
			{
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void RepairCreatesTheMessageTablesThatCheckStateMissed()
		{
			// "N" formatting gives 32 hex digits with no hyphens. The leading letter keeps the
			// name a valid unquoted identifier even when the GUID starts with a digit.
			string schema = "t" + Guid.NewGuid().ToString("N");
			Sql($"CREATE SCHEMA {schema}");
			// Host.New skips the Repair that Host.Create runs, so the new schema starts without
			// message tables.
			var channel = Host.New(("MSGBOX.SCHEMA", schema));
			try
			{
				channel.Open();
				Assert.Throws<SchemaValidationException>(() => channel.CheckState());
				channel.Repair();
				channel.CheckState();
			}
			finally
			{
				Host.Close(channel);
				Sql($"DROP SCHEMA {schema} CASCADE");
			}
		}

		[Fact]
		public void TryConnectAndPingPutTheChannelOnline()
		{
			var channel = Host.Create();
			try
			{
				channel.Open();
				Assert.True(channel.TryConnect(out Exception error));
				Assert.Null(error);
				// Clearing Online first shows that Ping itself sets it back.
				channel.Info.Online = false;
				channel.Ping();
				Assert.True(channel.Info.Online);
			}
			finally { Host.Close(channel); }
		}

		[Theory]
		[InlineData("RealAddress", "http://127.0.0.1:{0}/smev/v1.2/ws", "127.0.0.1:{0}/")]
		[InlineData("MSGBOX.CONNECTION", "Server=127.0.0.1;Port={0};Database=smev3;User Id=postgres;Password=postgres", "Npgsql")]
		public void DownGatewayOrDatabaseTakesTheChannelOfflineWithTheRealError(string key, string value, string errorText)
		{
			int port = Host.FreePort();
			// Host.New builds the channel without the Repair call in Host.Create, so nothing
			// reaches the changed address before TryConnect.
			var channel = Host.New((key, string.Format(value, port)));
			try
			{
				channel.Open();
				channel.Info.Online = true;
				Assert.False(channel.TryConnect(out Exception error));
				Assert.False(channel.Info.Online);
				// The checks run in parallel (PLINQ), so the error arrives inside an AggregateException.
				var errors = error is AggregateException all ? all.Flatten().InnerExceptions.ToArray() : new[] { error };
				Assert.Contains(errors, e => e is ConnectionException && e.ToString().Contains(string.Format(errorText, port)));

				channel.Info.Online = true;
				Assert.ThrowsAny<Exception>(() => channel.Ping());
				Assert.False(channel.Info.Online);
				Assert.ThrowsAny<Exception>(() => channel.CheckState());
			}
			finally { Host.Close(channel); }
		}
	}
}
