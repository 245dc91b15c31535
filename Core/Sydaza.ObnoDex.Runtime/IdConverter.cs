using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Переводит id другой базы в id этой: заменяет номер группы по таблице соответствия.</summary>
	public class IdConverter
	{
		private readonly Dictionary<int, int> FGroupMap;

		internal IdConverter(Dictionary<int, int> groupMap)
		{
			FGroupMap = groupMap;
		}

		public DataId ConvertId(DataId id)
		{
			string text = id.ToString();
			int localGroup;
			if (text.Length != DataId.Length || !FGroupMap.TryGetValue((int)DataId.FromBase36(text.Substring(0, DataId.GroupLength)), out localGroup))
				return id;
			return new DataId(DataId.ToBase36(localGroup, DataId.GroupLength) + text.Substring(DataId.GroupLength));
		}
	}
}
