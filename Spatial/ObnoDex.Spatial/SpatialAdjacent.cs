/*
 * Holds one adjacency result: the source object's shape, part and vertex range, together with the
 * neighbouring SpatialObject. The values are fixed at construction, and the constructor can only
 * be called from within this assembly.
 */
namespace ObnoDex.Spatial
{
	public class SpatialAdjacent
	{
		public readonly int SourceShapeIndex;
		public readonly int SourcePartIndex;
		public readonly int SourceStartingVertexIndex;
		public readonly int SourceEndingVertexIndex;
		public readonly SpatialObject Object;

		internal SpatialAdjacent(int sourceShapeIndex, int sourcePartIndex,
		                         int sourceStartingVertexIndex, int sourceEndingVertexIndex, SpatialObject @object)
		{
			SourceShapeIndex = sourceShapeIndex;
			SourcePartIndex = sourcePartIndex;
			SourceStartingVertexIndex = sourceStartingVertexIndex;
			SourceEndingVertexIndex = sourceEndingVertexIndex;
			Object = @object;
		}
	}
}
