/*
 * Pairs a point with the convexity of its edge. Constructors without a convexity set it to 0,
 * which SpatialContourPart.ToString leaves out.
 */
namespace ObnoDex.Spatial
{
  public struct Vertex2D
  {
    public Point2D Point;
    public double EdgeConvexity;

    public Vertex2D(Point2D point, double edgeConvexity)
    {
      Point = point;
      EdgeConvexity = edgeConvexity;
    }

    public Vertex2D(Point2D point)
    {
      Point = point;
      EdgeConvexity = 0.0;
    }

    public Vertex2D(double x, double y, double convexity)
    {
      Point.X = x;
      Point.Y = y;
      EdgeConvexity = convexity;
    }

    public Vertex2D(double x, double y)
    {
      Point.X = x;
      Point.Y = y;
      EdgeConvexity = 0.0;
    }
  }
}
