/*
 * Wraps an Ingeo contour and forwards area, perimeter, buffer, relation and bounds queries to it.
 * Its parts are exposed through a lazily built SpatialContourPartList. Adding parts goes through
 * that list, so its wrappers stay in step with the underlying contour.
 */
namespace ObnoDex.Spatial
{
  using System.Text;
  using Ingeo;

  public class SpatialContour
  {
    internal readonly IIngeoContour IngeoContour;

    private SpatialContourPartList FParts;

    internal SpatialContour(IIngeoContour contour)
    {
      IngeoContour = contour;
    }

    public SpatialContourPartList Parts
    {
      get
      {
        // Built on first access from the part count at that moment, and reused afterwards.
        if (FParts == null) {
          FParts = new SpatialContourPartList(this);
        }
        return FParts;
      }
    }

    public double Square { get { return IngeoContour.Square; } }

    public double Perimeter { get { return IngeoContour.Perimeter; } }

    public SpatialContour BuildBufferZone(double radius)
    {
      return new SpatialContour(IngeoContour.BuildBufferZone(radius));
    }

    public void AddPartsFrom(SpatialContour contour)
    {
      Parts.AddPartsFrom(contour);
    }

    public SpatialRelation GetRelation(SpatialContour otherContour)
    {
      // The numeric relation result is cast straight to SpatialRelation, so both must use the same
      // values.
      return (SpatialRelation)IngeoContour.TestRelation(otherContour.IngeoContour);
    }

    public bool TryGetBounds(out Rect2D bounds)
    {
      double x1, y1, x2, y2;
      if (IngeoContour.GetBounds(out x1, out y1, out x2, out y2)) {
        bounds = new Rect2D(x1, y1, x2, y2);
        return true;
      } else {
        // A zero rectangle comes back with false, so callers must check the result rather than the
        // bounds.
        bounds = new Rect2D(0, 0, 0, 0);
        return false;
      }
    }

    public override string ToString()
    {
      // Writes each part's text in parentheses, comma-separated, for example "(Closed, (0, 0), (1,
      // 0)),((2, 2))".
      StringBuilder text = new StringBuilder();
      for (int i = 0; i < Parts.Count; i++) {
        if (i > 0) {
          text.Append(',');
        }
        text.Append('(').Append(Parts[i]).Append(')');
      }
      return text.ToString();
    }
  }
}
