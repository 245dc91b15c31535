// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): the paint surface of an image
// with its navigator and projection. Device: pixels from the top left. Paper: metres from the image centre, Y up.
// Map to paper: (point - centre) * zoom scale, Y mirrored if YMirror, the map's X axis turned to XAngle.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Ingeo
{
	internal class PaintSurface : IIngeoPaintSurface, IIngeoProjection, IIngeoMatrixProjectionNavigator
	{
		private readonly Graphics FGraphics;
		private readonly int FWidth;
		private readonly int FHeight;
		private readonly double FDpi;
		private double FCenterX;
		private double FCenterY;
		private double FZoomScale;

		internal PaintSurface(Bitmap bitmap)
		{
			FWidth = bitmap.Width;
			FHeight = bitmap.Height;
			FDpi = bitmap.HorizontalResolution;
			FGraphics = Graphics.FromImage(bitmap);
			FGraphics.SmoothingMode = SmoothingMode.AntiAlias;
			FGraphics.Clear(Color.White);
		}

		internal void Flush()
		{
			FGraphics.Flush();
		}

		private double Zoom
		{
			get { return FZoomScale == 0 ? 1 : FZoomScale; }
		}

		private double MetersPerPixel
		{
			get { return 0.0254 / FDpi; }
		}

		public object Navigator
		{
			get { return this; }
		}

		public IIngeoProjection Projection
		{
			get { return this; }
		}

		public bool YMirror { get; set; }
		public double XAngle { get; set; }

		public void Navigate(double centerX, double centerY, double zoomScale)
		{
			FCenterX = centerX;
			FCenterY = centerY;
			FZoomScale = zoomScale;
		}

		public double PaperX1
		{
			get { return -FWidth / 2.0 * MetersPerPixel; }
		}

		public double PaperY1
		{
			get { return -FHeight / 2.0 * MetersPerPixel; }
		}

		public double PaperX2
		{
			get { return FWidth / 2.0 * MetersPerPixel; }
		}

		public double PaperY2
		{
			get { return FHeight / 2.0 * MetersPerPixel; }
		}

		public void RectDeviceToPaper(int x1, int y1, int x2, int y2, out double px1, out double py1, out double px2, out double py2)
		{
			px1 = (x1 - FWidth / 2.0) * MetersPerPixel;
			py1 = (FHeight / 2.0 - y1) * MetersPerPixel;
			px2 = (x2 - FWidth / 2.0) * MetersPerPixel;
			py2 = (FHeight / 2.0 - y2) * MetersPerPixel;
		}

		public void UnprojectBounds(double px1, double py1, double px2, double py2, out double x1, out double y1, out double x2, out double y2)
		{
			var corners = new[] { PaperToMap(px1, py1), PaperToMap(px1, py2), PaperToMap(px2, py1), PaperToMap(px2, py2) };
			x1 = corners.Min(c => c.X);
			y1 = corners.Min(c => c.Y);
			x2 = corners.Max(c => c.X);
			y2 = corners.Max(c => c.Y);
		}

		private PointD PaperToMap(double px, double py)
		{
			double u = px * Math.Cos(XAngle) + py * Math.Sin(XAngle);
			double v = -px * Math.Sin(XAngle) + py * Math.Cos(XAngle);
			return new PointD { X = FCenterX + u / Zoom, Y = FCenterY + (YMirror ? -v : v) / Zoom };
		}

		private PointF MapToDevice(double x, double y)
		{
			double u = (x - FCenterX) * Zoom;
			double v = (y - FCenterY) * Zoom * (YMirror ? -1 : 1);
			double px = u * Math.Cos(XAngle) - v * Math.Sin(XAngle);
			double py = u * Math.Sin(XAngle) + v * Math.Cos(XAngle);
			return new PointF((float)(FWidth / 2.0 + px / MetersPerPixel), (float)(FHeight / 2.0 - py / MetersPerPixel));
		}

		private struct PointD
		{
			public double X, Y;
		}

		/// <summary>Виден ли рисовальщик (слой, карта) с этими пределами в текущем масштабе; 0 - без предела.</summary>
		internal bool IsVisible(double min, double max)
		{
			if (FZoomScale == 0 || min == 0 && max == 0)
				return true;
			double low = Math.Min(min, max), high = Math.Max(min, max);
			return low == 0 ? FZoomScale >= high : FZoomScale >= low && FZoomScale <= high;
		}

		internal Pen CreatePen(Color color, double widthInMm)
		{
			return new Pen(color, (float)Math.Max(1, widthInMm * FDpi / 25.4)) { LineJoin = LineJoin.Round };
		}

		/// <summary>Заливает замкнутые части (чет-нечет) и обводит все; часть из одной вершины - точка.</summary>
		internal void Draw(IngeoContour contour, Pen pen, Brush brush)
		{
			using (var area = new GraphicsPath(FillMode.Alternate))
			using (var lines = new GraphicsPath())
			{
				foreach (var part in contour.Parts)
				{
					var points = Geo.Densify(part).Select(c => MapToDevice(c.X, c.Y)).ToArray();
					if (points.Length == 1 && pen != null)
					{
						float r = Math.Max(2, pen.Width);
						FGraphics.FillEllipse(new SolidBrush(pen.Color), points[0].X - r, points[0].Y - r, 2 * r, 2 * r);
					}
					else if (part.Closed && points.Length > 2)
					{
						area.AddPolygon(points);
						lines.AddPolygon(points);
					}
					else if (points.Length > 1)
					{
						lines.StartFigure();
						lines.AddLines(points);
					}
				}
				if (brush != null)
					FGraphics.FillPath(brush, area);
				if (pen != null)
					FGraphics.DrawPath(pen, lines);
			}
		}

		internal void DrawVertices(IngeoContour contour, Color color)
		{
			using (var brush = new SolidBrush(color))
				foreach (var v in contour.Parts.SelectMany(p => p.Vertices))
				{
					var point = MapToDevice(v.X, v.Y);
					FGraphics.FillRectangle(brush, point.X - 2, point.Y - 2, 4, 4);
				}
		}

		/// <summary>Число из атрибута (0, если его нет); запятая понимается как десятичный разделитель.</summary>
		internal static double ParseDouble(XElement e, string name)
		{
			var text = (string)e.Attribute(name);
			return text == null ? 0 : double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
		}

		/// <summary>Цвет #RRGGBB из атрибута (черный, если его нет).</summary>
		internal static Color ParseColor(XElement e, string name)
		{
			var text = (string)e.Attribute(name);
			return text == null ? Color.Black : ColorTranslator.FromHtml(text);
		}
	}
}
