using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Классы, на которые может указывать ссылка.</summary>
	public class MetadataAssociationRefList : MetadataList<MetadataAssociationRef>
	{
		public MetadataAssociationRef Find(MetadataClass refClass)
		{
			return Items.Find(item => item.RefClass == refClass);
		}

		public MetadataAssociationRef Need(MetadataClass refClass)
		{
			return Required(Find(refClass), "Ссылка не может указывать на класс \"{0}\".", refClass == null ? null : refClass.Name);
		}

		/// <summary>Вариант ссылки по значению селектора (сравнивается строкой XStr) или null.</summary>
		public MetadataAssociationRef FindBySelectorValue(object value)
		{
			string text = value as string ?? XStrUtils.ToXStr(value);
			return Items.Find(item => item.SelectorValue == text);
		}
	}
}
