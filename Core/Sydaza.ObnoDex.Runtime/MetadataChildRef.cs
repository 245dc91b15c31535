namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Потомок класса: класс ChildClass ссылается на владельца свойством-агрегацией AggregationRef.</summary>
	public class MetadataChildRef
	{
		internal MetadataChildRef(MetadataAssociationRef aggregationRef)
		{
			AggregationRef = aggregationRef;
		}

		public MetadataAssociationRef AggregationRef { get; }

		public MetadataClass ChildClass
		{
			get { return AggregationRef.Association.Class; }
		}
	}
}
