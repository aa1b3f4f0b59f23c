// Stand-in for Allabex.WinCrypto's per-thread object cache: one object per (thread, key), shared by all
// type arguments so that ThreadedObject<WinCryptoSigner, K> also frees the WinCryptoSignerData stored for a key.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Allabex.WinCrypto
{
	/// <summary>
	/// Объекты, закрепленные за потоком и ключом.
	/// </summary>
	public static class ThreadedObject<T, K> where T : class
	{
		/// <summary>
		/// Возвращает объект текущего потока для ключа, если он есть и имеет тип T.
		/// </summary>
		public static bool TryGetObject(out T obj, K key)
		{
			obj = ThreadedObjectStore.Objects.TryGetValue((Thread.CurrentThread.ManagedThreadId, key), out object stored) ? stored as T : null;
			return obj != null;
		}

		/// <summary>
		/// Закрепляет объект за текущим потоком и ключом; возвращает уже закрепленный объект, если он есть.
		/// </summary>
		public static T GetOrAddObject(T obj, K key)
		{
			return (T)ThreadedObjectStore.Objects.GetOrAdd((Thread.CurrentThread.ManagedThreadId, key), obj);
		}

		/// <summary>
		/// Удаляет (и освобождает, если он IDisposable) объект типа T, закрепленный за потоком и ключом.
		/// </summary>
		public static void FreeObjectIfNeed(int threadId, K key)
		{
			var id = (threadId, (object)key);
			if (ThreadedObjectStore.Objects.TryGetValue(id, out object stored) && stored is T
				&& ThreadedObjectStore.Objects.TryRemove(id, out stored))
			{
				(stored as IDisposable)?.Dispose();
			}
		}
	}

	internal static class ThreadedObjectStore
	{
		internal static readonly ConcurrentDictionary<(int ThreadId, object Key), object> Objects = new ConcurrentDictionary<(int ThreadId, object Key), object>();
	}
}
