/*
 * Marks wrapper objects whose generated Data getter returns a DataRow.
 */
using System.Data;

namespace Sydaza.ObnoDex.Dataset.Wrappers
{
	public interface IObnoDexDatasetObject : IObnoDexObject
	{
		DataRow Data { get; }
	}
}
