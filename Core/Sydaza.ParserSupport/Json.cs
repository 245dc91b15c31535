using System.Web.Script.Serialization;

namespace Sydaza.ParserSupport
{
	/// <summary>
	/// JSON: объекты читаются как IDictionary (Dictionary&lt;string, object&gt;), массивы как object[].
	/// </summary>
	public static class Json
	{
		private static JavaScriptSerializer CreateSerializer()
		{
			return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
		}

		public static string Encode(object value)
		{
			return CreateSerializer().Serialize(value);
		}

		public static object Decode(string json)
		{
			return CreateSerializer().DeserializeObject(json);
		}
	}
}
