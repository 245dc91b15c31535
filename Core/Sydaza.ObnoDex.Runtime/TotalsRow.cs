using System;
using System.Globalization;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Строка итогового запроса: значения столбцов по порядку выражения SELECT.</summary>
	public class TotalsRow
	{
		private readonly object[] FValues;

		internal TotalsRow(object[] values)
		{
			FValues = values;
		}

		public string AsString(int column)
		{
			return Convert.ToString(FValues[column], CultureInfo.InvariantCulture);
		}
	}
}
