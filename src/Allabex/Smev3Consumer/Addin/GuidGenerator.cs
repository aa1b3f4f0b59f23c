using System;
using System.Security.Cryptography;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Генератор GUID версии 1 (RFC 4122): время в интервалах 100 нс от 15.10.1582,
	/// последовательность часов и узел.
	/// </summary>
	public static class GuidGenerator
	{
		private static readonly DateTime GregorianStart = new DateTime(1582, 10, 15, 0, 0, 0, DateTimeKind.Utc);
		private static readonly object SyncRoot = new object();
		private static readonly byte[] Node = new byte[6];
		private static readonly int ClockSequence;
		private static long lastTimestamp;

		static GuidGenerator()
		{
			byte[] random = new byte[8];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(random);

			// Узел случайный, поэтому в нем установлен бит multicast (RFC 4122, 4.5).
			Array.Copy(random, Node, 6);
			Node[0] |= 0x01;
			ClockSequence = ((random[6] << 8) | random[7]) & 0x3FFF;
		}

		/// <summary>
		/// Возвращает новый GUID версии 1; при одновременных вызовах отметка времени
		/// каждого следующего GUID больше предыдущей.
		/// </summary>
		public static Guid GenerateTimeBasedGuid()
		{
			long timestamp;
			lock (SyncRoot)
			{
				timestamp = DateTime.UtcNow.Ticks - GregorianStart.Ticks;
				if (timestamp <= lastTimestamp)
					timestamp = lastTimestamp + 1;
				lastTimestamp = timestamp;
			}

			int timeLow = (int)(timestamp & 0xFFFFFFFF);
			short timeMid = (short)((timestamp >> 32) & 0xFFFF);
			short timeHiAndVersion = (short)(((timestamp >> 48) & 0x0FFF) | ((int)GuidVersion.TimeBased << 12));
			byte clockSeqHiAndReserved = (byte)(((ClockSequence >> 8) & 0x3F) | 0x80);
			byte clockSeqLow = (byte)(ClockSequence & 0xFF);

			// Конструктор с полями сам учитывает little-endian порядок первых трех полей Guid.
			return new Guid(timeLow, timeMid, timeHiAndVersion, clockSeqHiAndReserved, clockSeqLow,
				Node[0], Node[1], Node[2], Node[3], Node[4], Node[5]);
		}
	}
}
