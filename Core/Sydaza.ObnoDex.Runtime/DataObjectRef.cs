using System;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>
	/// Форма объекта данных в сериализованных данных (SOAP-элемент DataObjectRef с полями Class и Id):
	/// её пишут и читают суррогаты DataObject.SerializationSurrogate и DataObject.DeserializationSurrogate.
	/// </summary>
	[Serializable]
	public class DataObjectRef
	{
		public string Class;
		public string Id;
	}
}
