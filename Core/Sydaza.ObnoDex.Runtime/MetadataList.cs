/*
 * Base list for metadata items. The assembly fills Items directly, while outside code gets a
 * read-only count, indexer and enumeration in insertion order. Required turns a null lookup result
 * into an ArgumentException with a formatted message.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Список элементов метаданных в порядке их описания.</summary>
	public class MetadataList<T> : IEnumerable<T>
	{
		internal readonly List<T> Items = new List<T>();

		public int Count
		{
			get { return Items.Count; }
		}

		public T this[int index]
		{
			get { return Items[index]; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		protected static T Required(T item, string message, params object[] args)
		{
			if (item == null)
				throw new ArgumentException(string.Format(message, args));
			return item;
		}
	}
}
