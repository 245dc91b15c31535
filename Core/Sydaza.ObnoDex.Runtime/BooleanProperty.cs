/*
 * Property wrapper whose value is a bool.
 */
namespace Sydaza.ObnoDex.Runtime
{
	public class BooleanProperty : ValueProperty<bool>
	{
		internal BooleanProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}
	}
}
