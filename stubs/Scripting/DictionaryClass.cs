// Stand-in for the Windows COM Scripting Runtime (scrrun.dll) Dictionary object: keys compare as VBScript's
// default binary compare does.
using System.Collections.Generic;

namespace Scripting
{
	public class DictionaryClass : Dictionary
	{
		private readonly Dictionary<object, object> FItems = new Dictionary<object, object>();

		public void Add(object Key, object Item)
		{
			FItems.Add(Key, Item);
		}

		public object this[object Key]
		{
			get { object result; return FItems.TryGetValue(Key, out result) ? result : null; }
		}
	}
}
