/*
 * Finds the objects lying within a tolerance of a source object's boundary and records which edge
 * or vertex of the source each one borders. FindIn narrows the candidates for each non-decoration
 * shape to objects that meet the outer buffer of its contour but not the inner one. It then builds
 * a small zone around every edge and every vertex, and records each candidate whose non-decoration
 * shapes intersect that zone. All results go into one list shared across calls, and repeated
 * records are filtered out. The list is never cleared, so a second FindIn call adds to the earlier
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoDex.Spatial
{
	internal class SpatialAdjacentsFinder
	{
		private readonly SpatialSession FSession;
		private readonly SpatialObject FSource;
		private readonly double FTolerance;
		private readonly List<SpatialAdjacent> FAdjacents = new List<SpatialAdjacent>();

		public SpatialAdjacentsFinder(SpatialObject source, double tolerance)
		{
			FSession		= source.Session;
			FSource			= source;
			FTolerance	= tolerance;
			}

		public SpatialAdjacent[] Adjacents
			{
			// ToArray returns a new array on each read, so callers cannot change the internal list
			// through it.
			get { return FAdjacents.ToArray(); }
			}

		/// <summary>
		/// Builds the same edge and vertex zones that FindIn tests, and stores each one as a new
		/// session object with a single shape. The session is committed once, after all shapes have
		/// been processed.
		/// </summary>
		public void DEBUG_CreateAdjacentZones()
			{
			foreach (SpatialShape shp in FSource.Shapes)
				{
				if (shp.IsDecoration)
					continue;

				SpatialContour cntr = shp.Contour;

				for (int pin = 0; pin < cntr.Parts.Count; pin ++)
					{
					SpatialContourPart part = cntr.Parts[pin];

					for (int vin = 0; vin < part.VertexCount; vin ++)
						{
						// The last vertex pairs with vertex 0, so a part with 4 vertices gives the
						// edges 0-1, 1-2, 2-3 and 3-0.
						SpatialContour adz = CreateEdgeAdjacentZone(part, vin, vin + 1 < part.VertexCount ? vin + 1 : 0);
						SpatialObject	obj = FSession.AddNew("{1E3FF842-E24C-476C-9CDD-11F4EF256559}1928");

						obj.Shapes.Insert(-1, "{1E3FF842-E24C-476C-9CDD-11F4EF256559}1953");
						obj.Shapes[0].Contour.AddPartsFrom(adz);
						}
					}

				for (int pin = 0; pin < cntr.Parts.Count; pin ++)
					{
					SpatialContourPart part = cntr.Parts[pin];

					for (int vin = 0; vin < part.VertexCount; vin ++)
						{
						SpatialContour adz = CreateVertexAdjacentZone(part, vin);
						SpatialObject	obj = FSession.AddNew("{1E3FF842-E24C-476C-9CDD-11F4EF256559}1928");

						obj.Shapes.Insert(-1, "{1E3FF842-E24C-476C-9CDD-11F4EF256559}1952");
						obj.Shapes[0].Contour.AddPartsFrom(adz);
						}
					}
				}

			FSession.Commit();
			}

		public void FindIn(SpatialLayerGroup layerGroup)
			{
			try
				{
				foreach (SpatialShape shp in FSource.Shapes)
					{
					if (shp.IsDecoration)
						continue;

					SpatialContour	cntr	= shp.Contour;
					// A negative tolerance shrinks the contour. Objects that reach this inner area
					// are dropped below, which leaves only those that meet the band between the
					// two buffers.
					SpatialContour	bzm		= cntr.BuildBufferZone(-FTolerance);
					SpatialContour	bzp		= cntr.BuildBufferZone(FTolerance);
					SpatialObjectList	objsm	= FSession.Select(bzm, SpatialRelation.Intersected, layerGroup);
					SpatialObjectList	objsp	= FSession.Select(bzp, SpatialRelation.Intersected, layerGroup);
					List<SpatialObject> objsa	= new List<SpatialObject>();

					foreach (SpatialObject op in objsp)
						{
						if (!objsm.Contains(op))
							objsa.Add(op);
						}

					// All edges are processed before any vertex. TryAddAdjacent relies on this
					// order to drop vertex hits that an edge record already covers.
					for (int pin = 0; pin < cntr.Parts.Count; pin ++)
						{
						SpatialContourPart part = cntr.Parts[pin];

						for (int vin = 0; vin < part.VertexCount; vin ++)
							AddEdgeAdjacents(shp.Index, part, vin, vin + 1 < part.VertexCount ? vin + 1 : 0, objsa);
						}

					for (int pin = 0; pin < cntr.Parts.Count; pin ++)
						{
						SpatialContourPart part = cntr.Parts[pin];

						for (int vin = 0; vin < part.VertexCount; vin ++)
							AddVertexAdjacents(shp.Index, part, vin, objsa);
						}
					}
				}
			catch (Exception ex)
				{
				// The layer is looked up only to put its name into the error message. The finally
				// block releases it as a COM object even if formatting fails.
				var layer	= FSession.Db.LayerFromID(FSession.GetLocalId(FSource.LayerId));
				string	msg;

				try
					{
					msg	= string.Format("Ошибка поиска смежных объектов для объекта слоя \"{0}\" с идентификатором [{1}]. {2}", layer.Name, FSource.Id, ex.Message);
					}
				finally
					{
					if (System.Runtime.InteropServices.Marshal.IsComObject(layer)) System.Runtime.InteropServices.Marshal.ReleaseComObject(layer);
					}

				// The original exception is kept as the inner exception.
				throw new Exception(msg, ex);
				}
			}
		#region Вспомогательные процедуры

		private void AddEdgeAdjacents(int shapeIndex, SpatialContourPart part, int vertexIndex1, int vertexIndex2, IEnumerable<SpatialObject> adjacentObjects)
			{
			var adjacentZone = CreateEdgeAdjacentZone(part, vertexIndex1, vertexIndex2);

			AddZoneAdjacents(adjacentZone, shapeIndex, part.Index, vertexIndex1, vertexIndex2, adjacentObjects);
			}

		private SpatialContour CreateEdgeAdjacentZone(SpatialContourPart part, int vertexIndex1, int vertexIndex2)
			{
			SpatialContour			adjacentZone		= FSession.CreateContour();
			SpatialContourPart	adjacentZonePart	= adjacentZone.Parts.Insert(-1);
			Vertex2D					vtx1							= part[vertexIndex1];
			Vertex2D					vtx2							= part[vertexIndex2];

			// When the convexity is positive, the zone is the open two-vertex part buffered by the
			// tolerance. The whole vtx2 vertex is added, so its convexity is carried into the
			// part.
			if (vtx2.EdgeConvexity > 0)
				{
				adjacentZonePart.AddVertex(vtx1.Point);
				adjacentZonePart.AddVertex(vtx2);
				adjacentZone	= adjacentZone.BuildBufferZone(FTolerance);
				}
			else
				{
				// Straight edge: the zone is a closed rectangle with y from -tolerance to
				// +tolerance and x from tolerance to len-tolerance. For len 10 and tolerance 1, x
				// runs from 1 to 9, which leaves the 1-unit ends near each vertex to the vertex
				// zones.
				LocalCoordSys	lcs	= new LocalCoordSys(vtx1.Point, vtx2.Point);
				double				len	= vtx1.Point.DistanceFrom(vtx2.Point);

				adjacentZonePart.Closed	= true;
				adjacentZonePart.AddVertexes
					(
					lcs.ToGlobal(  +FTolerance,  +FTolerance),
					lcs.ToGlobal(len-FTolerance,  +FTolerance),
					lcs.ToGlobal(len-FTolerance,  -FTolerance),
					lcs.ToGlobal(  +FTolerance,  -FTolerance)
					);
				}

			return adjacentZone;
			}

		private void AddVertexAdjacents(int shapeIndex, SpatialContourPart part, int vertexIndex, IEnumerable<SpatialObject> adjacentObjects)
			{
			SpatialContour adjacentZone = CreateVertexAdjacentZone(part, vertexIndex);

			// The vertex index is passed as both the start and the end, so the record marks a
			// single vertex.
			AddZoneAdjacents(adjacentZone, shapeIndex, part.Index, vertexIndex, vertexIndex, adjacentObjects);
			}

		private SpatialContour CreateVertexAdjacentZone(SpatialContourPart part, int vertexIndex)
			{
			// The neighbours wrap around: vertex 0 takes the last vertex as its previous one, and
			// the last vertex takes vertex 0 as its next one.
			Vertex2D			vtxPrev		= part[vertexIndex > 0 ? vertexIndex - 1 : part.VertexCount - 1];
			Vertex2D			vtxCurr		= part[vertexIndex];
			Vertex2D			vtxNext		= part[vertexIndex < part.VertexCount - 1 ? vertexIndex + 1 : 0];
			SpatialContour		adzPrev		= CreateVertexZone(vtxCurr, vtxPrev);
			SpatialContour		adzNext		= CreateVertexZone(vtxCurr, vtxNext);

			// Each square covers x from 0 to tolerance along one adjacent edge, measured from the
			// vertex. Their union gives a corner zone spanning both edges.
			return FSession.Combine(ContourOperation.Union, adzPrev, adzNext);
			}

		private SpatialContour CreateVertexZone(Vertex2D vertex, Vertex2D next)
			{
			SpatialContour			adjacentZone		= FSession.CreateContour();
			SpatialContourPart	adjacentZonePart	= adjacentZone.Parts.Insert(-1);

			adjacentZonePart.Closed	= true;
			{
			LocalCoordSys	lcs	= new LocalCoordSys(vertex.Point, next.Point);

			adjacentZonePart.AddVertex(lcs.ToGlobal(0,  +FTolerance), -1d);
			adjacentZonePart.AddVertex(lcs.ToGlobal(FTolerance,  +FTolerance));
			adjacentZonePart.AddVertex(lcs.ToGlobal(FTolerance,  -FTolerance));
			adjacentZonePart.AddVertex(lcs.ToGlobal(0,  -FTolerance));
			}

			return adjacentZone;
			}

		private void AddZoneAdjacents(SpatialContour adjacentZone, int shapeIndex, int partIndex, int vertexIndex1, int vertexIndex2, IEnumerable<SpatialObject> adjacentObjects)
			{
			foreach (var adjacentObject in adjacentObjects)
				{
				foreach (var adjacentShape in adjacentObject.Shapes)
					{
					if (adjacentShape.IsDecoration)
						continue;

					if (adjacentZone.GetRelation(adjacentShape.Contour) == SpatialRelation.Intersected)
						{
						TryAddAdjacent(shapeIndex, partIndex, vertexIndex1, vertexIndex2, adjacentObject);
						// Only the first intersecting shape counts, so each object is recorded at
						// most once per zone.
						break;
						}
					}
				}
			}

		private void TryAddAdjacent(int shapeIndex, int partIndex, int vertexIndex1, int vertexIndex2, SpatialObject adjacentObject)
			{
			foreach (var adjacent in FAdjacents)
				{
				// A record is a duplicate if it has the same object Id, shape and part, and both
				// indices fall within the stored pair in either order. A vertex hit (2,2)
				// therefore matches an existing edge record 1-2 for the same object and is
				// dropped. The check is a linear scan over every record.
				bool	dup	=
					adjacent.Object.Id == adjacentObject.Id
					&& shapeIndex == adjacent.SourceShapeIndex
					&& partIndex == adjacent.SourcePartIndex
					&& (vertexIndex1 == adjacent.SourceStartingVertexIndex || vertexIndex1 == adjacent.SourceEndingVertexIndex)
					&& (vertexIndex2 == adjacent.SourceStartingVertexIndex || vertexIndex2 == adjacent.SourceEndingVertexIndex);

				if (dup)
					return;
				}

			FAdjacents.Add
				(
				new SpatialAdjacent(shapeIndex, partIndex, vertexIndex1, vertexIndex2, adjacentObject)
				);
			}
		#endregion
		}
}
