namespace Sydaza.InDbs
{
	/// <summary>Индекс таблицы по списку полей.</summary>
	public class InDbIndexDef
	{
		internal readonly string[] Fields;

		internal InDbIndexDef(string[] fields)
		{
			Fields = fields;
		}
	}
}
