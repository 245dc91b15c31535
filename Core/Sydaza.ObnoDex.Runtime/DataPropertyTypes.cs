using Sydaza.InDbs;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Типы свойств метаданных (MetadataProperty.DataType) по именам data-type.</summary>
	public static class DataPropertyTypes
	{
		public const DataType String = DataType.MetaString;
	}
}
