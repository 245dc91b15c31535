/*
 * Typed int access to a data object's property, all through ValueProperty.
 */
namespace Sydaza.ObnoDex.Runtime
{
	public class IntegerProperty : ValueProperty<int>
	{
		internal IntegerProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}
	}
}
