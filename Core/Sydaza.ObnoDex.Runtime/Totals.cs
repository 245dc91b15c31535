using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Строки итогового запроса (DataStorage.QueryTotals).</summary>
	public class Totals : List<TotalsRow>
	{
	}
}
