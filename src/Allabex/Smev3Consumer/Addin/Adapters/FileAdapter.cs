/*
 * Static helpers that read and write local files and keep one process-wide list of open network
 * share connections. The save methods create the target directory first, so a path under a missing
 * folder still works. Share connections are reused by path, compared case-insensitively, until the
 * oldest is more than an hour old. When a fresh connection for the path is already held,
 * OpenShareConnection returns null rather than the existing one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Allabex.RemoteMessaging.Adapters;
using Allabex.RemoteMessaging.Services.Channels;

namespace Allabex.Smev3Consumer.Addin.Adapters
{
	public class FileAdapter
	{
		#region Статические методы

		/// <summary>
		/// Shared by all callers and guarded by locking on the list itself, both when opening and
		/// when closing connections.
		/// </summary>
		private static List<NetworkConnection> networkConnections = new List<NetworkConnection>();

		public static FileStream ReadFile(string filePath)
		{
			return File.OpenRead(filePath);
		}

		/// <summary>
		/// Copies from the stream's current position to its end; an existing file at the path is
		/// overwritten.
		/// </summary>
		public static void SaveFile(string filePath, Stream fileStream)
		{
			string directory = Path.GetDirectoryName(filePath);
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
			using (FileStream fs = File.Create(filePath))
				fileStream.CopyTo(fs);
		}

		public static void SaveFile(string filePath, byte[] fileData)
		{
			string directory = Path.GetDirectoryName(filePath);
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
			File.WriteAllBytes(filePath, fileData);
		}

		/// <summary>
		/// Example: a connection to a share was opened 61 minutes ago, so every entry for that path
		/// is disposed and removed and one new connection is opened and returned. If all entries
		/// are younger than an hour, nothing is opened and the result is null.
		/// </summary>
		public static NetworkConnection OpenShareConnection(string path, NetworkCredential credentials)
		{
			if (credentials == null) throw new ArgumentNullException("credentials");

			NetworkConnection connection = null;
			List<NetworkConnection> items;
			lock (networkConnections)
			{
				items = networkConnections.Where(conn => conn.NetworkPath.Equals(path, StringComparison.InvariantCultureIgnoreCase)).ToList();
				if (items.Count > 0)
				{
					if (items.Any(conn => conn.Created < DateTime.Now - TimeSpan.FromHours(1)))
					{
						// Errors from Dispose are swallowed so the entry is still removed from the
						// list.
						items.ForEach(conn => { try { conn.Dispose(); } catch { } networkConnections.Remove(conn); });
						connection = NetworkConnection.Open(path, credentials);
						networkConnections.Add(connection);
					}
				}
				else
				{
					connection = NetworkConnection.Open(path, credentials);
					networkConnections.Add(connection);
				}
			}
			return connection;
		}

		/// <summary>
		/// Disposes every pooled connection, ignoring errors, then empties the pool so the next
		/// open starts fresh.
		/// </summary>
		public static void CloseShareConnections()
		{
			lock (networkConnections)
			{
				networkConnections.ForEach(conn => { try { conn.Dispose(); } catch { } });
				networkConnections.Clear();
			}
		}

		#endregion
	}
}
