using Sydaza.InDbs;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Runtime
{
	public partial class MetadataProperty
	{
		/// <summary>Значение свойства из строки XStr: у ссылки - DataId (пусто - null), иначе значение типа свойства.</summary>
		public object ValueFromXStr(DataSession session, string text)
		{
			if (IsLink)
				return string.IsNullOrEmpty(text) ? null : new DataId(text);
			return XStrUtils.ToObject(text, InDbUtils.DataTypeToTypeCode(DataType));
		}
	}
}
