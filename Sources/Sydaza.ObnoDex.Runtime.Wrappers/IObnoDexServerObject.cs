/*
 * Marks wrapper objects whose generated Data getter returns a DataObject.
 */
namespace Sydaza.ObnoDex.Runtime.Wrappers
{
	public interface IObnoDexServerObject : IObnoDexObject
	{
		DataObject Data { get; }
	}
}
