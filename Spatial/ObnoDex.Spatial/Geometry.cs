/*
 * Provides shared tolerance constants and a helper that squares a value.
 */
namespace ObnoDex.Spatial
{
  public class Geometry
  {
    public const double MinEpsilon = 1e-8;
    public const double MinConvexity = 1e-10;

    public static double Square(double value)
    {
      return value * value;
    }
  }
}
