/*
 * A mutable two-dimensional point; DistanceFrom takes the square root of Geometry.Square of each
 * coordinate difference.
 */
namespace ObnoDex.Spatial
{
  using System;

  public struct Point2D
  {
    public double X;
    public double Y;

    public Point2D(double x, double y)
    {
      X = x;
      Y = y;
    }

    public double DistanceFrom(Point2D other)
    {
      return Math.Sqrt(Geometry.Square(X - other.X) + Geometry.Square(Y - other.Y));
    }
  }
}
