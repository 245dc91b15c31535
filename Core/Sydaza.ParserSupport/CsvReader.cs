/*
 * Reads CSV text from a TextReader one record per Read call. The caller loops while Read returns
 * true and reads that record through Count and the indexer; the list is cleared at the start of
 * each Read, so only the latest record is kept. QuotationMark and ValueSeparator may be changed
 * between reads.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sydaza.ParserSupport
{
	/// <summary>
	/// Чтение CSV по записям. Значение в кавычках может содержать разделители, переводы строк
	/// и удвоенные кавычки.
	/// </summary>
	public class CsvReader
	{
		private readonly TextReader FReader;
		private readonly List<string> FValues = new List<string>();

		public CsvReader(TextReader reader)
		{
			FReader = reader;
			QuotationMark = '"';
			ValueSeparator = ',';
		}

		public char QuotationMark { get; set; }
		public char ValueSeparator { get; set; }

		public int Count
		{
			get { return FValues.Count; }
		}

		public string this[int index]
		{
			get { return FValues[index]; }
		}

		public bool Read()
		{
			FValues.Clear();
			int c = FReader.Read();
			if (c < 0)
				return false;
			StringBuilder value = new StringBuilder();
			bool quoted = false;
			// Inside quotes, a doubled mark adds one mark and a single mark ends quoting. Text
			// after the closing mark joins the same value, so a"b""c"d gives ab"cd. Outside
			// quotes, \n ends the record and \r is dropped.
			for (; c >= 0; c = FReader.Read())
			{
				if (quoted)
				{
					if (c != QuotationMark)
						value.Append((char)c);
					else if (FReader.Peek() == QuotationMark)
						value.Append((char)FReader.Read());
					else
						quoted = false;
				}
				else if (c == QuotationMark)
					quoted = true;
				else if (c == ValueSeparator)
				{
					FValues.Add(value.ToString());
					value.Length = 0;
				}
				else if (c == '\n')
					break;
				else if (c != '\r')
					value.Append((char)c);
			}
			// The last value is always added, so an empty line gives one empty value and a,b,
			// gives three values.
			FValues.Add(value.ToString());
			return true;
		}
	}
}
