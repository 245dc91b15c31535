/*
 * Wraps an object id string with ordinal, case-sensitive equality, ordering and hashing. It also
 * converts numbers to and from fixed-width base-36 text.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Идентификатор объекта: 12 символов, первые 4 - номер группы идентификаторов в этой базе (base 36),
	/// остальные 8 - номер объекта в группе (base 36). Пустой идентификатор - у пустых объектов.
	/// </summary>
	[Serializable]
	public sealed class DataId : IComparable<DataId>
	{
		public const int Length = 12;
		public const int GroupLength = 4;
		public static readonly DataId Empty = new DataId("");
		private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

		private readonly string FValue;

		public DataId(string value)
		{
			// Null becomes empty, so new DataId(null) equals Empty.
			FValue = value ?? "";
		}

		public bool IsEmpty
		{
			get { return FValue.Length == 0; }
		}

		public override string ToString()
		{
			return FValue;
		}

		public override bool Equals(object obj)
		{
			DataId other = obj as DataId;
			return !ReferenceEquals(other, null) && other.FValue == FValue;
		}

		public override int GetHashCode()
		{
			return FValue.GetHashCode();
		}

		public int CompareTo(DataId other)
		{
			// A null other sorts before every id.
			return string.CompareOrdinal(FValue, ReferenceEquals(other, null) ? null : other.FValue);
		}

		public static bool operator ==(DataId a, DataId b)
		{
			// ReferenceEquals avoids recursing into this operator when checking for null.
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(DataId a, DataId b)
		{
			return !(a == b);
		}

		internal static string ToBase36(long value, int length)
		{
			char[] chars = new char[length];
			// Digits are filled from the right. Example: 37 with length 4 gives 37 % 36 = 1, then
			// 1 % 36 = 1, then 0 and 0, so the result is 0011.
			for (int i = length - 1; i >= 0; i--, value /= 36)
				chars[i] = Digits[(int)(value % 36)];
			// A remainder means the number needs more digits than length. For example, 1679616
			// (36^4) with length 4 leaves 1 and throws.
			if (value != 0)
				throw new ObnoDexException("Исчерпан диапазон идентификаторов.");
			return new string(chars);
		}

		internal static long FromBase36(string text)
		{
			long result = 0;
			// Lower case is accepted. Example: 00zz gives 35 * 36 + 35 = 1295.
			foreach (char ch in text.ToUpperInvariant())
			{
				int digit = Digits.IndexOf(ch);
				if (digit < 0)
					throw new ObnoDexException(string.Format("Неверный идентификатор \"{0}\".", text));
				result = result * 36 + digit;
			}
			return result;
		}
	}
}
