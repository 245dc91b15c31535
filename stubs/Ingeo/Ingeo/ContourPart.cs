// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): a ring or a line of a contour.
using System.Collections.Generic;
using System.Linq;

namespace Ingeo
{
	internal class ContourPart : IIngeoContourPart
	{
		internal struct Vertex
		{
			public double X, Y, Convexity;
		}

		private readonly IngeoContour FContour;
		internal readonly List<Vertex> Vertices = new List<Vertex>();

		internal ContourPart(IngeoContour contour)
		{
			FContour = contour;
		}

		internal ContourPart CopyTo(IngeoContour contour)
		{
			var copy = new ContourPart(contour) { Closed = Closed };
			copy.Vertices.AddRange(Vertices);
			return copy;
		}

		public bool Closed { get; set; }

		/// <summary>Замкнутая часть внутри нечетного числа других замкнутых частей контура.</summary>
		public bool IsHole
		{
			get
			{
				var ring = Geo.ToPolygon(this);
				if (ring == null)
					return false;
				return FContour.Parts.Count(p => p != this && Geo.ToPolygon(p)?.Covers(ring) == true) % 2 == 1;
			}
		}

		public double Perimeter
		{
			get { return Geo.ToPartGeometry(this)?.Length ?? 0; }
		}

		public double Square
		{
			get { return Geo.ToPolygon(this)?.Area ?? 0; }
		}

		public int VertexCount
		{
			get { return Vertices.Count; }
		}

		public void GetVertex(int index, out double x, out double y, out double convexity)
		{
			var v = Vertices[index];
			x = v.X;
			y = v.Y;
			convexity = v.Convexity;
		}

		public void SetVertex(int index, double x, double y, double convexity)
		{
			Vertices[index] = new Vertex { X = x, Y = y, Convexity = convexity };
		}

		public void InsertVertex(int index, double x, double y, double convexity)
		{
			Vertices.Insert(index == -1 ? Vertices.Count : index, new Vertex { X = x, Y = y, Convexity = convexity });
		}

		public void DeleteVertex(int index)
		{
			Vertices.RemoveAt(index);
		}
	}
}
