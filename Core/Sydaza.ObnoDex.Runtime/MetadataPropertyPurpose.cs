namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Назначение свойства (атрибут purpose): Ref - ссылка (association), Aggregation - ссылка на владельца.</summary>
	public enum MetadataPropertyPurpose
	{
		Id = 0,
		Data = 1,
		Ref = 2,
		Aggregation = 3,
	}
}
