/*
 * Typed string access to a data object's property, all through ValueProperty.
 */
namespace Sydaza.ObnoDex.Runtime
{
	public class StringProperty : ValueProperty<string>
	{
		internal StringProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}
	}
}
