/*
 * Converts points between global coordinates and a local frame. The frame's origin is a given
 * center, and its X axis points either toward a second point or along a given angle in radians.
 * The point constructor keeps the raw direction vector and divides by its length in each
 * conversion, while the angle constructor keeps its sine and cosine. Every conversion branches on
 * which constructor ran. The angle itself is computed lazily for the point form.
 */
namespace ObnoDex.Spatial
{
  using System;

  public struct LocalCoordSys
  {
    private readonly double FHypot;

    private readonly bool FInitByPoints;

    private readonly double FDx;
    private readonly double FDy;

    private Point2D FCenter;

    private double FAngleValue;
    private bool FAngleCalculated;

    private readonly double FAngleSin;
    private readonly double FAngleCos;

    public LocalCoordSys(Point2D center, Point2D end)
    {
      FCenter = center;
      // When the two points are under 0.01 apart, the offset is divided by MinEpsilon, which
      // multiplies it by 1e8. Every later use divides by FHypot or goes through Atan2, so the
      // scale cancels out and only the direction matters.
      if (center.DistanceFrom(end) < 0.01) {
        const double q = Geometry.MinEpsilon;
        FDx = end.X / q - center.X / q;
        FDy = end.Y / q - center.Y / q;
      } else {
        FDx = end.X - center.X;
        FDy = end.Y - center.Y;
      }
      double w = FDy * FDy + FDx * FDx;
      // A zero length leaves no direction, so identical points raise an exception whose message
      // reports the center coordinates. NaN coordinates pass this check and show up only through
      // IsValid.
      if (w == 0) {
        throw new Exception(string.Format("Совпадают начальная и конечная вершины ребра (X={0}, Y={1}).", center.X, center.Y));
      }
      FInitByPoints = true;
      FHypot = Math.Sqrt(w);
      FAngleSin = FDy / FHypot;
      FAngleCos = FDx / FHypot;
      FAngleValue = 0;
      FAngleCalculated = false;
    }

    public LocalCoordSys(Point2D center, double angle)
    {
      FInitByPoints = false;
      FCenter = center;
      FAngleValue = angle;
      FAngleCalculated = true;
      FAngleSin = Math.Sin(angle);
      FAngleCos = Math.Cos(angle);
      FDx = 0;
      FDy = 0;
      FHypot = 0;
    }

    /// <summary>
    /// Local X is the projection onto the direction, and local Y is the projection onto the
    /// direction turned 90 degrees counterclockwise. Example: center (0,0) and end (0,2) give dx 0,
    /// dy 2 and hypot 2, so global (3,4) maps to ((0+8)/2, (-6+0)/2) = (4,-3).
    /// </summary>
    public Point2D ToLocal(double globalX, double globalY)
    {
      double dx = globalX - FCenter.X;
      double dy = globalY - FCenter.Y;
      if (FInitByPoints) {
        return new Point2D((dx * FDx + dy * FDy) / FHypot, (-dx * FDy + dy * FDx) / FHypot);
      } else {
        return new Point2D(dx * FAngleCos + dy * FAngleSin, -dx * FAngleSin + dy * FAngleCos);
      }
    }

    public Point2D ToLocal(Point2D point)
    {
      return ToLocal(point.X, point.Y);
    }

    public Point2D ToGlobal(Point2D local)
    {
      return ToGlobal(local.X, local.Y);
    }

    /// <summary>
    /// Rotates the local offset back by the frame angle and adds the center, so
    /// ToGlobal(ToLocal(p)) returns p up to rounding. With the frame above, local (4,-3) gives
    /// ((0+6)/2, (8+0)/2) = (3,4).
    /// </summary>
    public Point2D ToGlobal(double x, double y)
    {
      if (FInitByPoints) {
        return new Point2D((x * FDx - y * FDy) / FHypot + FCenter.X,
          (x * FDy + y * FDx) / FHypot + FCenter.Y);
      } else {
        return new Point2D(x * FAngleCos - y * FAngleSin + FCenter.X,
          x * FAngleSin + y * FAngleCos + FCenter.Y);
      }
    }

    /// <summary>
    /// Gives the same value as ToLocal(global).X without computing the Y part.
    /// </summary>
    public double GetXProjection(Point2D global)
    {
      if (FInitByPoints) {
        return ((global.X - FCenter.X) * FDx + (global.Y - FCenter.Y) * FDy) / FHypot;
      } else {
        return (global.X - FCenter.X) * FAngleCos + (global.Y - FCenter.Y) * FAngleSin;
      }
    }

    /// <summary>
    /// Gives the same value as ToLocal(global).Y.
    /// </summary>
    public double GetYProjection(Point2D global)
    {
      if (FInitByPoints) {
        return (-(global.X - FCenter.X) * FDy + (global.Y - FCenter.Y) * FDx) / FHypot;
      } else {
        return -(global.X - FCenter.X) * FAngleSin + (global.Y - FCenter.Y) * FAngleCos;
      }
    }

    /// <summary>
    /// Any comparison with NaN is false, so a NaN angle, or NaN point coordinates that slipped past
    /// the zero-length check, make this return false.
    /// </summary>
    public bool IsValid
    {
      get { return FAngleSin >= -1 && FAngleSin <= 1 && FAngleCos >= -1 && FAngleCos <= 1; }
    }

    /// <summary>
    /// For the angle constructor this returns the given angle unchanged. For the point form, Atan2
    /// gives a value in (-π, π]; for example, an end directly below the center gives -π/2. The
    /// cached value is stored in this struct, so calling the getter on a copy leaves the original
    /// uncached.
    /// </summary>
    public double Angle
    {
      get
      {
        if (!FAngleCalculated) {
          FAngleValue = Math.Atan2(FDy, FDx);
          FAngleCalculated = true;
        }
        return FAngleValue;
      }
    }
  }
}
