/*
 * A plain list of spatial objects with no behavior of its own.
 */
using System.Collections.Generic;

namespace ObnoDex.Spatial
{
	public class SpatialObjectList : List<SpatialObject>
	{

	}
}
