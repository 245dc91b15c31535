/*
 * Gives count and indexed access over a sequence of DataObject.
 */
using System.Collections.Generic;

namespace Sydaza.ObnoDex.Runtime
{
	public interface IDataObjectList : IEnumerable<DataObject>
	{
		int Count { get; }
		DataObject this[int index] { get; }
	}
}
