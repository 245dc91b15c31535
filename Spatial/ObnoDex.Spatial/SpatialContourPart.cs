/*
 * Represents one part of a SpatialContour by its index, and forwards vertex reads, edits, inserts
 * and deletes to the matching Ingeo contour part. That underlying part is either supplied at
 * construction or looked up by index on first use, then cached. Every add method appends by
 * passing -1 as the insert position. Convexity defaults to 0 when omitted.
 */
namespace ObnoDex.Spatial
{
  using System;
  using System.Text;
  using Ingeo;

  public class SpatialContourPart
  {
    public readonly SpatialContour Contour;

    private int FIndex;
    private IIngeoContourPart FIngeoPart;

    internal SpatialContourPart(SpatialContour contour, int index)
    {
      Contour = contour;
      FIndex = index;
    }

    internal SpatialContourPart(SpatialContour contour, int index, IIngeoContourPart ingeoPart)
    {
      Contour = contour;
      FIndex = index;
      FIngeoPart = ingeoPart;
    }

    /// <summary>
    /// Called by SpatialContourPartList after an insertion shifts later parts. It changes only the
    /// reported index, because an already resolved IngeoPart stays cached.
    /// </summary>
    internal void SetIndex(int index)
    {
      FIndex = index;
    }

    internal IIngeoContourPart IngeoPart
    {
      get
      {
        // Resolved from the owning contour by the current index only once; later SetIndex calls do
        // not rebind it.
        if (FIngeoPart == null) {
          FIngeoPart = Contour.IngeoContour[FIndex];
        }
        return FIngeoPart;
      }
    }

    public int Index
    {
      get { return FIndex; }
    }

    public bool IsHole
    {
      get { return IngeoPart.IsHole; }
    }

    public bool Closed
    {
      get { return IngeoPart.Closed; }
      set { IngeoPart.Closed = value; }
    }

    public double Perimeter
    {
      get { return IngeoPart.Perimeter; }
    }

    public double Square
    {
      get { return IngeoPart.Square; }
    }

    public int VertexCount
    {
      get { return IngeoPart.VertexCount; }
    }

    public void GetVertex(int index, out double x, out double y, out double edgeConvexity)
    {
      IngeoPart.GetVertex(index, out x, out y, out edgeConvexity);
    }

    public void GetVertex(int index, out Point2D vertex, out double edgeConvexity)
    {
      // Writes straight into the X and Y fields of the out point instead of through temporary
      // doubles.
      IngeoPart.GetVertex(index, out vertex.X, out vertex.Y, out edgeConvexity);
    }

    public void SetVertex(int index, double x, double y, double edgeConvexity)
    {
      IngeoPart.SetVertex(index, x, y, edgeConvexity);
    }

    /// <summary>
    /// Each get builds a new Vertex2D, so changing the returned struct has no effect on the part
    /// until it is assigned back through the setter.
    /// </summary>
    public Vertex2D this[int index]
    {
      get
      {
        double x, y, convexity;
        IngeoPart.GetVertex(index, out x, out y, out convexity);
        return new Vertex2D(x, y, convexity);
      }
      set
      {
        IngeoPart.SetVertex(index, value.Point.X, value.Point.Y, value.EdgeConvexity);
      }
    }

    public void InsertVertex(int index, double x, double y, double edgeConvexity)
    {
      IngeoPart.InsertVertex(index, x, y, edgeConvexity);
    }

    public void InsertVertex(int index, Point2D point, double edgeConvexity)
    {
      IngeoPart.InsertVertex(index, point.X, point.Y, edgeConvexity);
    }

    public void InsertVertex(int index, Vertex2D vertex)
    {
      IngeoPart.InsertVertex(index, vertex.Point.X, vertex.Point.Y, vertex.EdgeConvexity);
    }

    public void AddVertex(double x, double y, double convexity)
    {
      // An insert position of -1 appends at the end, the same convention
      // SpatialContourPartList.Insert uses.
      InsertVertex(-1, x, y, convexity);
    }

    public void AddVertex(double x, double y)
    {
      InsertVertex(-1, x, y, 0.0);
    }

    public void AddVertex(Point2D p, double convexity)
    {
      InsertVertex(-1, p.X, p.Y, convexity);
    }

    public void AddVertex(Point2D p)
    {
      InsertVertex(-1, p.X, p.Y, 0.0);
    }

    public void AddVertex(Vertex2D v)
    {
      InsertVertex(-1, v.Point.X, v.Point.Y, v.EdgeConvexity);
    }

    public void DeleteVertex(int index)
    {
      IngeoPart.DeleteVertex(index);
    }

    /// <summary>
    /// Numbers follow the current culture, and convexity appears only when non-zero. With a culture
    /// that uses a point as the decimal separator, a closed part with (0,0) and (1,2) of convexity
    /// 0.5 gives "Closed, (0, 0), (1, 2, 0.5)".
    /// </summary>
    public override string ToString()
    {
      StringBuilder text = new StringBuilder();
      if (Closed) {
        text.Append("Closed, ");
      }
      for (int i = 0; i < VertexCount; i++) {
        double x, y, convexity;
        GetVertex(i, out x, out y, out convexity);
        if (i > 0) {
          text.Append(", ");
        }
        if (convexity == 0.0) {
          text.AppendFormat("({0}, {1})", x, y);
        } else {
          text.AppendFormat("({0}, {1}, {2})", x, y, convexity);
        }
      }
      return text.ToString();
    }

    /// <summary>
    /// Appends the points in order, each with convexity 0; an empty call adds nothing.
    /// </summary>
    public void AddVertexes(params Point2D[] points)
    {
      for (int i = 0; i < points.Length; i++) {
        AddVertex(points[i]);
      }
    }

    /// <summary>
    /// Appends the vertices in order, keeping each one's own convexity.
    /// </summary>
    public void AddVertexes(params Vertex2D[] vertexes)
    {
      for (int i = 0; i < vertexes.Length; i++) {
        AddVertex(vertexes[i]);
      }
    }
  }
}
