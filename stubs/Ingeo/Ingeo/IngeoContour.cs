// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here):
// a contour of parts, as a free-standing object or as the body of a map object's shape. Geometry by NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Operation.Overlay;

namespace Ingeo
{
	internal class IngeoContour : IIngeoContour
	{
		internal readonly List<ContourPart> Parts = new List<ContourPart>();

		public int Count
		{
			get { return Parts.Count; }
		}

		public IIngeoContourPart this[int index]
		{
			get { return Parts[index]; }
		}

		public IIngeoContourPart Insert(int index)
		{
			var part = new ContourPart(this);
			Parts.Insert(index == -1 ? Parts.Count : index, part);
			return part;
		}

		public void AddPartsFrom(IIngeoContour contour)
		{
			foreach (var part in ((IngeoContour)contour).Parts.ToArray())
				Parts.Add(part.CopyTo(this));
		}

		public void Combine(object operation, IIngeoContour contour)
		{
			SpatialFunction function;
			switch (Convert.ToInt32(operation))
			{
				case 0: function = SpatialFunction.Union; break;
				case 1: function = SpatialFunction.Difference; break;
				case 2: function = SpatialFunction.Intersection; break;
				default: throw new ArgumentException("Неизвестная операция над контурами: " + operation);
			}
			var result = Geo.Overlay(Geo.ToGeometry(this), Geo.ToGeometry((IngeoContour)contour), function);
			Parts.Clear();
			Geo.AddParts(result, this);
		}

		public double Square
		{
			get { return Geo.ToGeometry(this).Area; }
		}

		public double Perimeter
		{
			get { return Parts.Sum(p => p.Perimeter); }
		}

		public IIngeoContour BuildBufferZone(double radius)
		{
			var result = new IngeoContour();
			Geo.AddParts(Geo.ToGeometry(this).Buffer(radius), result);
			return result;
		}

		public TIngeoContourRelation TestRelation(IIngeoContour contour)
		{
			return Geo.Relation(Geo.ToGeometry(this), Geo.ToGeometry((IngeoContour)contour));
		}

		public bool GetBounds(out double x1, out double y1, out double x2, out double y2)
		{
			var envelope = Geo.ToGeometry(this).EnvelopeInternal;
			x1 = envelope.IsNull ? 0 : envelope.MinX;
			y1 = envelope.IsNull ? 0 : envelope.MinY;
			x2 = envelope.IsNull ? 0 : envelope.MaxX;
			y2 = envelope.IsNull ? 0 : envelope.MaxY;
			return !envelope.IsNull;
		}
	}
}
