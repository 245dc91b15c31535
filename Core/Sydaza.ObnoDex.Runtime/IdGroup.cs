namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Группа идентификаторов: глобальный id (GUID базы, где она создана) и её номер в этой базе.</summary>
	public class IdGroup
	{
		public IdGroup(string globalId, int localId)
		{
			GlobalId = globalId;
			LocalId = localId;
		}

		public string GlobalId { get; }

		public int LocalId { get; }
	}
}
