/*
 * Presents rows already held in memory as a forward-only IDataReader: one array of column names
 * plus one object array per row, with SpatialSession.SelectRefBookData filling it from a
 * reference-book query. Read moves a cursor that starts before the first row, and every getter
 * reads the cell at that cursor. Typed getters cast the stored object directly, so they never
 * convert between types. Schema, type-name, GUID, nested-reader and multiple-result members throw
 * NotSupportedException, while Close and Dispose do nothing.
 */
using System;
using System.Data;

namespace ObnoDex.Spatial
{
	internal class RefBookDataReader : IDataReader
	{
		void IDisposable.Dispose() { }

		private readonly string[] FNames;
		private readonly object[][] FValues;

		internal RefBookDataReader(string[] names, object[][] values)
		{
			FNames = names;
			FValues = values;
		}

		string IDataRecord.GetName(int i)
		{
			return FNames[i];
		}

		string IDataRecord.GetDataTypeName(int i)
		{
			throw new NotSupportedException();
		}

		Type IDataRecord.GetFieldType(int i)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The cast unboxes exactly, so a boxed int read through GetInt64 throws
		/// InvalidCastException. Before the first Read or after the last row, the cursor is -1 or
		/// the row count, and indexing throws.
		/// </summary>
		private T GetTypedValue<T>(int i)
		{
			return (T) FValues[FCurrentIndex][i];
		}

		object IDataRecord.GetValue(int i)
		{
			return GetTypedValue<object>(i);
		}

		int IDataRecord.GetValues(object[] values)
		{
			var row = FValues[FCurrentIndex];
			// Copies only as many cells as both arrays can hold. For example, a 3-slot buffer and
			// a 5-cell row copy 3 cells and return 3.
			int count = Math.Min(values.Length, row.Length);
			for (int j = 0; j < count; j++)
				values[j] = FValues[FCurrentIndex][j];
			return count;
		}

		/// <summary>
		/// An exact match is tried before a case-insensitive one, so when two names differ only by
		/// case the exact one wins.
		/// </summary>
		private int IndexOfName(string name)
		{
			for (int i = 0; i < FNames.Length; i++)
				if (string.Equals(FNames[i], name, StringComparison.InvariantCulture))
					return i;
			for (int i = 0; i < FNames.Length; i++)
				if (string.Equals(FNames[i], name, StringComparison.InvariantCultureIgnoreCase))
					return i;
			throw new IndexOutOfRangeException("Не найдено поле \"" + name + "\".");
		}

		int IDataRecord.GetOrdinal(string name)
		{
			return IndexOfName(name);
		}

		bool IDataRecord.GetBoolean(int i)
		{
			return GetTypedValue<bool>(i);
		}

		byte IDataRecord.GetByte(int i)
		{
			return GetTypedValue<byte>(i);
		}

		long IDataRecord.GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			byte[] src = GetTypedValue<byte[]>(i);
			// The count is the bytes left after fieldOffset, capped at length. For example, a
			// 10-byte value with offset 4 and length 8 copies 6 bytes.
			long count = Math.Min(src.Length - fieldOffset, length);
			Array.Copy(src, fieldOffset, buffer, bufferoffset, count);
			return count;
		}

		char IDataRecord.GetChar(int i)
		{
			return GetTypedValue<char>(i);
		}

		long IDataRecord.GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			// Character reads expect the cell to hold a string, which is copied to a char array
			// first.
			char[] src = GetTypedValue<string>(i).ToCharArray();
			long count = Math.Min(src.Length - fieldoffset, length);
			Array.Copy(src, fieldoffset, buffer, bufferoffset, count);
			return count;
		}

		Guid IDataRecord.GetGuid(int i)
		{
			throw new NotSupportedException();
		}

		short IDataRecord.GetInt16(int i)
		{
			return GetTypedValue<short>(i);
		}

		int IDataRecord.GetInt32(int i)
		{
			return GetTypedValue<int>(i);
		}

		long IDataRecord.GetInt64(int i)
		{
			return GetTypedValue<long>(i);
		}

		float IDataRecord.GetFloat(int i)
		{
			return GetTypedValue<float>(i);
		}

		double IDataRecord.GetDouble(int i)
		{
			return GetTypedValue<double>(i);
		}

		string IDataRecord.GetString(int i)
		{
			return GetTypedValue<string>(i);
		}

		decimal IDataRecord.GetDecimal(int i)
		{
			return GetTypedValue<decimal>(i);
		}

		DateTime IDataRecord.GetDateTime(int i)
		{
			return GetTypedValue<DateTime>(i);
		}

		IDataReader IDataRecord.GetData(int i)
		{
			throw new NotSupportedException();
		}

		bool IDataRecord.IsDBNull(int i)
		{
			// Only DBNull counts as null here, so a cell holding a plain null reference returns
			// false.
			return FValues[FCurrentIndex][i] == DBNull.Value;
		}

		int IDataRecord.FieldCount
		{
			get { return FNames.Length; }
		}

		object IDataRecord.this[int i]
		{
			get { return GetTypedValue<object>(i); }
		}

		object IDataRecord.this[string name]
		{
			get { return GetTypedValue<object>(IndexOfName(name)); }
		}

		void IDataReader.Close() { }

		DataTable IDataReader.GetSchemaTable()
		{
			throw new NotSupportedException();
		}

		bool IDataReader.NextResult()
		{
			throw new NotSupportedException();
		}

		private int FCurrentIndex = -1;

		/// <summary>
		/// With 2 rows the cursor goes from -1 to 0 (true), to 1 (true), to 2 (false). The guard
		/// then keeps it at 2, so further calls keep returning false.
		/// </summary>
		bool IDataReader.Read()
		{
			if (FCurrentIndex < FValues.Length)
				FCurrentIndex++;
			return FCurrentIndex < FValues.Length;
		}

		int IDataReader.Depth
		{
			get { return 0; }
		}

		bool IDataReader.IsClosed
		{
			get { return false; }
		}

		int IDataReader.RecordsAffected
		{
			get { return FValues.Length; }
		}
	}
}
