/*
 * Property wrapper whose value is a byte array.
 */
namespace Sydaza.ObnoDex.Runtime
{
	public class BinaryProperty : ValueProperty<byte[]>
	{
		internal BinaryProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}
	}
}
