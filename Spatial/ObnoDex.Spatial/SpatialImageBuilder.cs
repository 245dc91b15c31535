/*
 * Renders a layer group into an image file and, optionally, one small legend image per style.
 * Callers set the public page, resolution, rotation, mirror, center, zoom, mark and legend fields,
 * then call Generate. Generate builds a paint XML from the items visible at ZoomScale, appends an
 * optional circle mark, and has MakeImage paint and save it while reporting the map bounds the
 * image covers. Those bounds drive CollectUsedStyles when only styles actually present are wanted,
 * and MakeLegendImages then draws a sample contour per style. The resulting file names land in
 * GeneratedImageFiles and GeneratedLegendFiles.
 */
namespace ObnoDex.Spatial
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using Ingeo;
  using InScripting;

  /// <summary>
  /// Pairs a saved legend image path with the name of the style drawn in it.
  /// </summary>
  public class SpatialImageLegendFile
  {
    public readonly string ImageFileName;
    public readonly string StyleName;

    public SpatialImageLegendFile(string imageFileName, string styleName)
    {
      ImageFileName = imageFileName;
      StyleName = styleName;
    }
  }

  public class SpatialImageBuilder
  {
    public readonly SpatialSession Session;

    /// <summary>
    /// Page size in millimetres; together with Dpi it gives the pixel size through MMToPixels.
    /// </summary>
    public double HeightInMm;
    public double WidthInMm;
    public int Dpi;

    /// <summary>
    /// Both settings apply only to the main image's navigator, with the angle converted from
    /// degrees to radians; legend images use no mirror and angle 0.
    /// </summary>
    public bool YMirror;
    public double XAngleInDegree;

    /// <summary>
    /// The map point placed at the image center, and the scale passed to Navigate. ZoomScale is
    /// also tested against every visibility range, where 0 counts as visible at all scales.
    /// </summary>
    public double CenterX;
    public double CenterY;
    public double ZoomScale;

    /// <summary>
    /// With Mark set and no MarkContour, a circle is drawn through the corners of the rectangle
    /// given by MarkX1 to MarkY2.
    /// </summary>
    public SpatialImageMark Mark;

    public double MarkX1;
    public double MarkY1;
    public double MarkX2;
    public double MarkY2;

    /// <summary>
    /// When set, this contour is outlined in MakeImage instead of drawing the circle mark.
    /// </summary>
    public SpatialContour MarkContour;

    public SpatialImageLegend Legend;
    public double LegendWidthInMm;
    public double LegendHeightInMm;

    /// <summary>
    /// Filled by Generate; the image list holds the single main image.
    /// </summary>
    public string[] GeneratedImageFiles;
    public SpatialImageLegendFile[] GeneratedLegendFiles;

    /// <summary>
    /// Defaults give a 100 by 100 mm page at 96 dpi (378 by 378 pixels), Y mirrored, X axis at 90
    /// degrees, no mark and no legend.
    /// </summary>
    public SpatialImageBuilder(SpatialSession session)
    {
      Session = session;
      HeightInMm = 100;
      WidthInMm = 100;
      Dpi = 96;
      YMirror = true;
      XAngleInDegree = 90;
      Mark = SpatialImageMark.None;
      Legend = SpatialImageLegend.None;
    }

    public void Generate(SpatialLayerGroup layerGroup, string fileNamePrefix, string fileFormat)
    {
      List<IIngeoStyle> styles = new List<IIngeoStyle>();
      string paintXml = "";
      // Raster map items are checked only against their map's range. Every other item type is
      // treated as a vector layer and must pass both its own range and its map's range.
      for (int i = 0; i < layerGroup.Items.Count; i++) {
        SpatialLayerGroupItem item = layerGroup.Items[i];
        string itemId = Session.GetLocalId(item.Id);
        if (item.ItemType == SpatialLayerGroupItemType.RasterMap) {
          IIngeoMap map = Session.Db.MapFromID(itemId);
          if (ZoomScaleInRange(ZoomScale, map.VisibleMin, map.VisibleMax)) {
            paintXml = paintXml + "<map oid='" + itemId + "'/>";
          }
        } else {
          IIngeoLayer layer = Session.Db.LayerFromID(itemId);
          if (ZoomScaleInRange(ZoomScale, layer.VisibleMin, layer.VisibleMax)) {
            IIngeoVectorMap vectorMap = layer.Map;
            if (ZoomScaleInRange(ZoomScale, vectorMap.VisibleMin, vectorMap.VisibleMax)) {
              // Each visible layer is followed by a flush marker, so layers are painted one after
              // another.
              paintXml = paintXml + "<layer oid='" + itemId + "'/><flush-after-layer/>";
              // Styles gathered here are used unless Legend is Used, in which case they are
              // replaced after rendering.
              if (Legend != SpatialImageLegend.None) {
                foreach (IIngeoStyle style in layer.Styles) {
                  if (IsStyleDefineGeometry(style)) {
                    styles.Add(style);
                  }
                }
              }
            }
          }
        }
      }
      paintXml += "<flush-after-all/>";
      string markXml;
      // The circle passes through the rectangle's corners with a small margin. Example: corners
      // (0,0) and (6,8) give center (3,4) and half-diagonal 5. At ZoomScale 1000 the radius is
      // 5*1000+0.0025, and dividing back by ZoomScale gives 5.0000025 in map units, so the margin
      // shrinks as ZoomScale grows.
      if (Mark != SpatialImageMark.None && MarkContour == null) {
        double centerX = (MarkX1 + MarkX2) / 2;
        double centerY = (MarkY1 + MarkY2) / 2;
        double radius = Math.Sqrt((centerX - MarkX1) * (centerX - MarkX1) +
          (centerY - MarkY1) * (centerY - MarkY1)) * ZoomScale + 0.0025;
        // Hollow draws a 2 mm white ring and then a 1 mm black ring. The other style draws a white
        // disc and then a black disc 0.001 smaller before scaling, leaving a thin white rim. The
        // order matters because the second contour is painted over the first.
        if (Mark == SpatialImageMark.Hollow) {
          markXml = CircleXML(centerX, centerY, radius / ZoomScale, SolidPenXML(RGB(255, 255, 255), 2, 0), NullBrushXML) +
            CircleXML(centerX, centerY, radius / ZoomScale, SolidPenXML(RGB(0, 0, 0), 1, 0), NullBrushXML);
        } else {
          markXml = CircleXML(centerX, centerY, radius / ZoomScale, NullPenXML, SolidBrushXML(RGB(255, 255, 255))) +
            CircleXML(centerX, centerY, (radius - 0.001) / ZoomScale, NullPenXML, SolidBrushXML(RGB(0, 0, 0)));
        }
      } else {
        markXml = "";
      }
      List<string> imageFiles = new List<string>();
      List<SpatialImageLegendFile> imageLegendFiles = new List<SpatialImageLegendFile>();
      double boundsX1;
      double boundsY1;
      double boundsX2;
      double boundsY2;
      // The mark XML follows the layers and the final flush, so it is painted over them.
      this.MakeImage("<paint>" + paintXml + markXml + "</paint>", fileNamePrefix, fileFormat, imageFiles, out boundsX1, out boundsY1, out boundsX2, out boundsY2);
      // MakeImage must run first, because Used mode queries objects inside the bounds it returns.
      if (Legend != SpatialImageLegend.None) {
        if (Legend == SpatialImageLegend.Used) {
          styles = this.CollectUsedStyles(layerGroup, boundsX1, boundsY1, boundsX2, boundsY2);
        }
        this.MakeLegendImages(styles, fileNamePrefix, fileFormat, imageLegendFiles);
      }
      // Both arrays are replaced on every call.
      GeneratedImageFiles = imageFiles.ToArray();
      GeneratedLegendFiles = imageLegendFiles.ToArray();
    }

    // Отрисовка файла с легендой
    private void MakeLegendImages(List<IIngeoStyle> styles, string fileNamePrefix, string fileFormat, List<SpatialImageLegendFile> imageLegendFiles)
    {
      // Each style gets its own image of LegendWidthInMm by LegendHeightInMm; a style with no
      // sample contour produces no file.
      for (int i = 0; i < styles.Count; i++) {
        IIngeoStyle style = styles[i];
        IInImage legendImage = Session.CreateIngeoImage();
        int width = this.MMToPixels(LegendWidthInMm);
        int height = this.MMToPixels(LegendHeightInMm);
        legendImage.Width = width;
        legendImage.Height = height;
        legendImage.ResolutionX = Dpi;
        legendImage.ResolutionY = Dpi;
        IIngeoPaintSurface surface = legendImage.Surface;
        IIngeoMatrixProjectionNavigator navigator = (IIngeoMatrixProjectionNavigator)surface.Navigator;
        // No mirror, no rotation and center (0,0), so the sample geometry lies in the device
        // rectangle without turning.
        navigator.YMirror = false;
        navigator.XAngle = 0;
        navigator.Navigate(0, 0, ZoomScale);
        // Leaves a margin of one eighth of the height, in whole pixels, on every side. Example: 30
        // by 10 mm at 96 dpi gives 113 by 38 pixels and m = 4, so the sample fills device pixels 4
        // to 109 by 4 to 34.
        int m = height / 8;
        double x1, y1, x2, y2;
        // Device pixels are converted to paper, then unprojected to map coordinates, the space the
        // contour is built in for PaintContour.
        surface.RectDeviceToPaper(m, m, width - m, height - m, out x1, out y1, out x2, out y2);
        double x1p, y1p, x2p, y2p;
        surface.Projection.UnprojectBounds(x1, y1, x2, y2, out x1p, out y1p, out x2p, out y2p);
        SpatialContour contour = this.CreateContourForStyleLegend(style, x1p, y1p, x2p, y2p);
        if (contour != null) {
          style.PaintContour(surface, contour.IngeoContour, "Текст");
          // Files are named by style ID after the prefix; for example, prefix "out_", ID "12" and
          // format "png" give "out_12.png".
          string imageFileName = fileNamePrefix + style.ID + "." + fileFormat;
          legendImage.SaveToFile(imageFileName);
          imageLegendFiles.Add(new SpatialImageLegendFile(imageFileName, style.Name));
        }
      }
    }

    // Используется для формирования отрисовки контуров в легенде
    private SpatialContour CreateContourForStyleLegend(IIngeoStyle style, double x1, double y1, double x2, double y2)
    {
      // Highlight-only styles get no legend sample.
      if (!IsStyleDefineGeometry(style)) {
        return null;
      }
      bool available = false;
      PainterKind kind = 0;
      // Only painters visible at ZoomScale count, and their kinds are OR-ed together. A standard
      // painter adds Line for a non-clear pen and Area for a non-clear brush. A symbol painter
      // adds Area for the polygon methods, Point for points and Line otherwise. Other painter
      // types mark the style available but add no kind.
      foreach (IIngeoPainter painter in style.Painters) {
        if (ZoomScaleInRange(ZoomScale, painter.VisibleMin, painter.VisibleMax)) {
          available = true;
          switch (painter.PainterType) {
            case TIngeoPainterType.IPT_STD:
              IIngeoStdPainter stdPainter = (IIngeoStdPainter)painter;
              if (stdPainter.Pen.Style != TInPenStyle.ips_clear) {
                kind |= PainterKind.Line;
              }
              if (stdPainter.Brush.Style != TInBrushStyle.ibs_clear) {
                kind |= PainterKind.Area;
              }
              break;
            case TIngeoPainterType.IPT_SYMBOL:
              IIngeoSymbolPainter symbolPainter = (IIngeoSymbolPainter)painter;
              switch (symbolPainter.PaintMethod) {
                case TIngeoPicturePaintMethod.IPPM_POLYGON:
                case TIngeoPicturePaintMethod.IPPM_POLYPOLYGON:
                  kind |= PainterKind.Area;
                  break;
                case TIngeoPicturePaintMethod.IPPM_POINTS:
                  kind |= PainterKind.Point;
                  break;
                case TIngeoPicturePaintMethod.IPPM_POLYLINE:
                default:
                  kind |= PainterKind.Line;
                  break;
              }
              break;
          }
        }
      }
      // Returns null when no painter is visible or the visible ones draw nothing, such as a
      // standard painter whose pen and brush are both clear.
      if (!(available && kind != 0)) {
        return null;
      } else {
        // A style with non-zero CreationClosing is always sampled as an area.
        if (style.CreationClosing != 0) {
          kind |= PainterKind.Area;
        }
        SpatialContour contour = Session.CreateContour();
        SpatialContourPart part = contour.Parts.Insert(-1);
        // Area wins over Line, and Line over Point. An area gets a closed rectangle, a line gets a
        // zigzag through four points, and a point gets one vertex at the center. Example: x from 0
        // to 9 and y from 0 to 3 give the zigzag (0,0), (3,3), (6,0), (9,3).
        if ((kind & PainterKind.Area) != 0) {
          part.Closed = true;
          part.InsertVertex(-1, x1, y1, 0);
          part.InsertVertex(-1, x2, y1, 0);
          part.InsertVertex(-1, x2, y2, 0);
          part.InsertVertex(-1, x1, y2, 0);
        } else if ((kind & PainterKind.Line) != 0) {
          part.InsertVertex(-1, x1, y1, 0);
          part.InsertVertex(-1, x1 + (x2 - x1) / 3, y2, 0);
          part.InsertVertex(-1, x2 - (x2 - x1) / 3, y1, 0);
          part.InsertVertex(-1, x2, y2, 0);
        } else {
          part.InsertVertex(-1, (x1 + x2) / 2, (y1 + y2) / 2, 0);
        }
        return contour;
      }
    }

    /// <summary>
    /// Returns true unless the style carries the only-highlight flag; such styles are left out of
    /// every legend.
    /// </summary>
    private static bool IsStyleDefineGeometry(IIngeoStyle style)
    {
      return (style.Flags & TIngeoStyleFlags.isfOnlyHighlight) == 0;
    }

    /// <summary>
    /// Returns each distinct style used by shapes of objects that the group's layers hold within
    /// the given bounds. Only styles that are not highlight-only and have a painter visible at
    /// ZoomScale are kept. Raster maps are skipped, and a layer is checked against its own
    /// visibility range but not its map's. Two dictionaries remember accepted and rejected style
    /// IDs, so each style is loaded and tested once; setting style to null after acceptance keeps
    /// it out of the rejected set. The result order follows Dictionary enumeration.
    /// </summary>
    private List<IIngeoStyle> CollectUsedStyles(SpatialLayerGroup layerGroup, double boundsX1, double boundsY1, double boundsX2, double boundsY2)
    {
      Dictionary<string, IIngeoStyle> usedStyles = new Dictionary<string, IIngeoStyle>();
      Dictionary<string, object> unusedStyleIds = new Dictionary<string, object>();
      for (int i = 0; i < layerGroup.Items.Count; i++) {
        SpatialLayerGroupItem item = layerGroup.Items[i];
        if (item.ItemType == SpatialLayerGroupItemType.Layer) {
          string itemId = Session.GetLocalId(item.Id);
          IIngeoLayer layer = Session.Db.LayerFromID(itemId);
          if (ZoomScaleInRange(ZoomScale, layer.VisibleMin, layer.VisibleMax)) {
            IIngeoMapObjectsQuery query = Session.Db.MapObjects.QueryByRect(itemId, boundsX1, boundsY1, boundsX2, boundsY2, false);
            while (!query.EOF) {
              foreach (SpatialShape shape in Session[query.ObjectID].Shapes) {
                string styleId = Session.GetLocalId(shape.StyleId);
                if (usedStyles.ContainsKey(styleId) || unusedStyleIds.ContainsKey(styleId)) {
                  continue;
                }
                IIngeoStyle style = Session.Db.StyleFromID(styleId);
                if (IsStyleDefineGeometry(style)) {
                  foreach (IIngeoPainter painter in style.Painters) {
                    if (ZoomScaleInRange(ZoomScale, painter.VisibleMin, painter.VisibleMax)) {
                      usedStyles.Add(styleId, style);
                      style = null;
                      break;
                    }
                  }
                }
                if (style != null) {
                  unusedStyleIds.Add(styleId, null);
                }
              }
              query.MoveNext();
            }
          }
        }
      }
      return new List<IIngeoStyle>(usedStyles.Values);
    }

    /// <summary>
    /// Sizes the image from the page fields, then sets rotation, mirror, center and zoom. It
    /// reports the map-space bounds of the whole paper before painting, so Generate can query
    /// objects inside them. After the paint XML, MarkContour, if set, is outlined with a clear
    /// brush and the same white 2 mm then black 1 mm pens as the hollow mark. The image is saved as
    /// prefix + "0." + fileFormat.
    /// </summary>
    private void MakeImage(string paintXml, string fileNamePrefix, string fileFormat, List<string> imageFiles,
      out double boundsX1, out double boundsY1, out double boundsX2, out double boundsY2)
    {
      int width = MMToPixels(WidthInMm);
      int height = MMToPixels(HeightInMm);
      IInImage image = Session.CreateIngeoImage();
      image.Width = width;
      image.Height = height;
      image.ResolutionX = Dpi;
      image.ResolutionY = Dpi;
      IIngeoPaintSurface surface = image.Surface;
      IIngeoMatrixProjectionNavigator navigator = (IIngeoMatrixProjectionNavigator)surface.Navigator;
      navigator.XAngle = DegToRad(XAngleInDegree);
      navigator.YMirror = YMirror;
      navigator.Navigate(CenterX, CenterY, ZoomScale);
      surface.Projection.UnprojectBounds(surface.PaperX1, surface.PaperY1, surface.PaperX2, surface.PaperY2,
        out boundsX1, out boundsY1, out boundsX2, out boundsY2);
      Session.Db.PaintXml(surface, paintXml);
      if (MarkContour != null) {
        IIngeoStdPainter painter = Session.CreateIngeoStdPainter();
        painter.Brush.Style = TInBrushStyle.ibs_clear;
        painter.Pen.Style = TInPenStyle.ips_solid;
        painter.Pen.Color = RGB(255, 255, 255);
        painter.Pen.WidthInMM = 2;
        painter.PaintContour(surface, MarkContour.IngeoContour, "");
        painter.Pen.Color = RGB(0, 0, 0);
        painter.Pen.WidthInMM = 1;
        painter.PaintContour(surface, MarkContour.IngeoContour, "");
      }
      string imageFileName = fileNamePrefix + "0." + fileFormat;
      image.SaveToFile(imageFileName);
      imageFiles.Add(imageFileName);
    }

    /// <summary>
    /// DegToRad(90) = π/2, the default X angle.
    /// </summary>
    private static double DegToRad(double degree)
    {
      return degree * Math.PI / 180;
    }

    /// <summary>
    /// Rounds mm * Dpi / 25.4 to the nearest pixel; 100 mm at 96 dpi is 377.95, which becomes 378.
    /// </summary>
    private int MMToPixels(double mm)
    {
      return (int)Math.Round(mm * Dpi / 25.4);
    }

    private static string SolidBrushXML(int color)
    {
      return "<brush style='solid' color='" + ColorXML(color) + "'/>";
    }

    /// <summary>
    /// Bit flags, so one style can combine point, line and area drawing.
    /// </summary>
    [Flags]
    private enum PainterKind
    {
      Point = 1,
      Line = 2,
      Area = 4
    }

    private const string NullBrushXML = "<brush style='none'/>";
    private const string NullPenXML = "<pen style='none'/>";
    
    /// <summary>
    /// Describes a circle as a closed polygon of two vertices on the vertical diameter, each with
    /// convexity 1. The invariant culture keeps a point as the decimal separator whatever the
    /// thread culture.
    /// </summary>
    private static string CircleXML(double centerX, double centerY, double radius, string penXml, string brushXml)
    {
      return string.Format(CultureInfo.InvariantCulture, "<contour>{0}{1}<polygon closed='yes'><point x='{2}' y='{3}' convexity='1'/><point x='{4}' y='{5}' convexity='1'/></polygon></contour>",
        penXml, brushXml, centerX, centerY - radius, centerX, centerY + radius);
    }

    /// <summary>
    /// Width is given in millimetres; both callers pass 0 as the for-zoom-scale value.
    /// </summary>
    private static string SolidPenXML(int color, double widthInMm, double forZoomScale)
    {
      return string.Format(CultureInfo.InvariantCulture, "<pen style='solid' color='{0}' width='{1}' for-zoom-scale='{2}'/>",
        ColorXML(color), widthInMm, forZoomScale);
    }

    /// <summary>
    /// Packs red into the low byte and blue into the high byte, so RGB(255, 0, 0) is 0x0000FF.
    /// </summary>
    private static int RGB(int red, int green, int blue)
    {
      return (blue << 16) | (green << 8) | red;
    }

    /// <summary>
    /// Unpacks the layout RGB builds back into #RRGGBB, so RGB(255, 0, 0) becomes "#FF0000".
    /// </summary>
    private static string ColorXML(int color)
    {
      return string.Format("#{0:X2}{1:X2}{2:X2}", color & 0xFF, (color >> 8) & 0xFF, (color >> 16) & 0xFF);
    }

    /// <summary>
    /// A zero scale or two zero limits mean always visible. The limits may come in either order and
    /// are inclusive, and a zero on one side leaves only a lower limit. Examples: scale 3000 with
    /// limits 5000 and 1000 is visible; with limits 0 and 5000, 8000 is visible and 1000 is not.
    /// </summary>
    private static bool ZoomScaleInRange(double scale, double scale1, double scale2)
    {
      if (scale == 0 || (scale1 == 0 && scale2 == 0)) {
        return true;
      } else if (scale1 < scale2) {
        if (scale1 == 0) {
          return scale >= scale2;
        } else {
          return scale >= scale1 && scale <= scale2;
        }
      } else {
        if (scale2 == 0) {
          return scale >= scale1;
        } else {
          return scale >= scale2 && scale <= scale1;
        }
      }
    }
  }
}
