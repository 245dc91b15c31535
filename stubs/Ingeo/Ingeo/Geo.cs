// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here):
// contours to NetTopologySuite geometries and back. An arc edge is replaced by segments of at most 2 degrees.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Operation.OverlayNG;

namespace Ingeo
{
	internal static class Geo
	{
		private static readonly GeometryFactory FFactory = new GeometryFactory();
		private const double ArcStep = Math.PI / 90;

		internal static Coordinate[] Densify(ContourPart part)
		{
			var vertices = part.Vertices;
			var result = new List<Coordinate>();
			if (vertices.Count == 0)
				return result.ToArray();
			result.Add(new Coordinate(vertices[0].X, vertices[0].Y));
			for (int i = 1; i < vertices.Count; i++)
				AddEdge(result, vertices[i - 1], vertices[i]);
			if (part.Closed && vertices.Count > 1)
				AddEdge(result, vertices[vertices.Count - 1], vertices[0]);
			return result.ToArray();
		}

		// Дуга по выпуклости b = tg(угол/4): высота к половине хорды; b > 0 - дуга справа от хода.
		private static void AddEdge(List<Coordinate> result, ContourPart.Vertex p, ContourPart.Vertex q)
		{
			double dx = q.X - p.X, dy = q.Y - p.Y;
			double chord = Math.Sqrt(dx * dx + dy * dy);
			double b = q.Convexity;
			if (Math.Abs(b) > 1e-10 && chord > 0)
			{
				double side = Math.Sign(b);
				double sagitta = Math.Abs(b) * chord / 2;
				double radius = (chord * chord / 4 + sagitta * sagitta) / (2 * sagitta);
				double cx = (p.X + q.X) / 2 + side * dy / chord * (sagitta - radius);
				double cy = (p.Y + q.Y) / 2 - side * dx / chord * (sagitta - radius);
				double start = Math.Atan2(p.Y - cy, p.X - cx);
				double sweep = side * 4 * Math.Atan(Math.Abs(b));
				int steps = (int)Math.Ceiling(Math.Abs(sweep) / ArcStep);
				for (int i = 1; i < steps; i++)
				{
					double a = start + sweep * i / steps;
					result.Add(new Coordinate(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a)));
				}
			}
			result.Add(new Coordinate(q.X, q.Y));
		}

		/// <summary>Многоугольник замкнутой части (без исправлений) или null.</summary>
		internal static Polygon ToPolygon(ContourPart part)
		{
			if (!part.Closed)
				return null;
			var ring = Densify(part);
			return ring.Length >= 4 ? FFactory.CreatePolygon(ring) : null;
		}

		internal static Geometry ToPartGeometry(ContourPart part)
		{
			var polygon = ToPolygon(part);
			if (polygon != null)
				return polygon;
			var line = Densify(part);
			if (line.Length == 0)
				return null;
			return line.Length == 1 ? (Geometry)FFactory.CreatePoint(line[0]) : FFactory.CreateLineString(line);
		}

		/// <summary>Замкнутые части складываются по правилу чет-нечет (так дыры вычитаются), к ним добавляются линии и точки.</summary>
		internal static Geometry ToGeometry(IngeoContour contour)
		{
			Geometry area = null;
			var others = new List<Geometry>();
			foreach (var part in contour.Parts)
			{
				var g = ToPartGeometry(part);
				if (g is Polygon)
				{
					g = GeometryFixer.Fix(g);
					area = area == null ? g : Overlay(area, g, SpatialFunction.SymDifference);
				}
				else if (g != null)
					others.Add(g);
			}
			if (others.Count == 0)
				return area ?? FFactory.CreatePolygon();
			if (area != null)
				others.Insert(0, area);
			return FFactory.BuildGeometry(others);
		}

		internal static Geometry Union(IEnumerable<Geometry> geometries)
		{
			var list = geometries.Where(g => !g.IsEmpty).ToList();
			return list.Count == 0 ? FFactory.CreatePolygon() : FFactory.BuildGeometry(list).Union();
		}

		/// <summary>Над площадями - только площадь результата (у касающихся многоугольников пересечение пусто).</summary>
		internal static Geometry Overlay(Geometry a, Geometry b, SpatialFunction function)
		{
			var result = OverlayNGRobust.Overlay(a, b, function);
			if (a.Dimension == Dimension.Surface && b.Dimension == Dimension.Surface)
				result = FFactory.BuildGeometry(PolygonExtracter.GetPolygons(result));
			return result;
		}

		internal static Polygon Rectangle(double x1, double y1, double x2, double y2)
		{
			return (Polygon)FFactory.ToGeometry(new Envelope(x1, x2, y1, y2));
		}

		internal static void AddParts(Geometry geometry, IngeoContour contour)
		{
			if (geometry is Polygon polygon)
			{
				AddPart(polygon.ExteriorRing, contour);
				foreach (var hole in polygon.InteriorRings)
					AddPart(hole, contour);
			}
			else if (geometry is LineString || geometry is Point)
				AddPart(geometry, contour);
			else
				for (int i = 0; i < geometry.NumGeometries; i++)
					AddParts(geometry.GetGeometryN(i), contour);
		}

		private static void AddPart(Geometry geometry, IngeoContour contour)
		{
			if (geometry.IsEmpty)
				return;
			var part = (ContourPart)contour.Insert(-1);
			var coordinates = geometry.Coordinates;
			int count = coordinates.Length;
			if (geometry is LinearRing)
			{
				part.Closed = true;
				count--;
			}
			for (int i = 0; i < count; i++)
				part.InsertVertex(-1, coordinates[i].X, coordinates[i].Y, 0);
		}

		/// <summary>Отношение a к b: общие внутренние точки, a в b, a содержит b, только касание.</summary>
		internal static TIngeoContourRelation Relation(Geometry a, Geometry b)
		{
			if (a.IsEmpty || b.IsEmpty)
				return TIngeoContourRelation.cmrNotRelated;
			var matrix = NetTopologySuite.Operation.RelateNG.RelateNG.Relate(a, b);
			if (!matrix.IsIntersects())
				return TIngeoContourRelation.cmrNotRelated;
			var result = matrix.Get(Location.Interior, Location.Interior) != Dimension.False
				? TIngeoContourRelation.cmrIncludes
				: TIngeoContourRelation.cmrDoesNotContain;
			if (matrix.IsCoveredBy())
				result |= TIngeoContourRelation.cmrIncludedTo;
			if (matrix.IsCovers())
				result |= TIngeoContourRelation.cmrContains;
			return result;
		}

		internal static bool Matches(Geometry candidate, Geometry source, TIngeoContourRelation mask, TIngeoContourRelation relation)
		{
			return (Relation(candidate, source) & mask) == relation;
		}
	}
}
