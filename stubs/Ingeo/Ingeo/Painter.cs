// Stand-in for the Ingeo GIS COM API (type libraries Ingeo and InScripting; Windows only, not to be had here): painters,
// drawn with System.Drawing. A standard painter draws with a pen and fills with a brush; a symbol painter draws its
// picture plainly: hatching for areas, dots at the vertices for points, a dashed line for lines.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Linq;
using InScripting;

namespace Ingeo
{
	internal abstract class Painter : IIngeoPainter
	{
		public double VisibleMin { get; set; }
		public double VisibleMax { get; set; }
		public abstract TIngeoPainterType PainterType { get; }

		internal abstract void Paint(PaintSurface surface, IngeoContour contour);

		internal static Painter FromXml(XElement e)
		{
			Painter result;
			if (e.Name == "std-painter")
			{
				var painter = new StdPainter();
				painter.Pen.Style = (string)e.Attribute("pen") == "clear" ? TInPenStyle.ips_clear : TInPenStyle.ips_solid;
				painter.Pen.Color = ColorTranslator.ToWin32(PaintSurface.ParseColor(e, "pen-color"));
				painter.Pen.WidthInMM = PaintSurface.ParseDouble(e, "pen-width");
				painter.Brush.Style = (string)e.Attribute("brush") == "solid" ? TInBrushStyle.ibs_solid : TInBrushStyle.ibs_clear;
				painter.Brush.Color = PaintSurface.ParseColor(e, "brush-color");
				result = painter;
			}
			else if (e.Name == "symbol-painter")
			{
				result = new SymbolPainter
				{
					PaintMethod = (TIngeoPicturePaintMethod)Enum.Parse(typeof(TIngeoPicturePaintMethod), "IPPM_" + (string)e.Attribute("paint-method"), true),
					Color = PaintSurface.ParseColor(e, "color")
				};
			}
			else
				return null;
			result.VisibleMin = (double?)e.Attribute("visible-min") ?? 0;
			result.VisibleMax = (double?)e.Attribute("visible-max") ?? 0;
			return result;
		}
	}

	internal class StdPainter : Painter, IIngeoStdPainter
	{
		public override TIngeoPainterType PainterType
		{
			get { return TIngeoPainterType.IPT_STD; }
		}

		public readonly InPen Pen = new InPen();
		public readonly InBrush Brush = new InBrush();

		IInPen IIngeoStdPainter.Pen
		{
			get { return Pen; }
		}

		IInBrush IIngeoStdPainter.Brush
		{
			get { return Brush; }
		}

		public void PaintContour(IIngeoPaintSurface surface, IIngeoContour contour, string text)
		{
			Paint((PaintSurface)surface, (IngeoContour)contour);
		}

		internal override void Paint(PaintSurface surface, IngeoContour contour)
		{
			surface.Draw(contour,
				Pen.Style == TInPenStyle.ips_clear ? null : surface.CreatePen(ColorTranslator.FromWin32(Pen.Color), Pen.WidthInMM),
				Brush.Style == TInBrushStyle.ibs_clear ? null : new SolidBrush(Brush.Color));
		}

		internal class InPen : IInPen
		{
			public TInPenStyle Style { get; set; }
			public int Color { get; set; }
			public double WidthInMM { get; set; }
		}

		internal class InBrush : IInBrush
		{
			public TInBrushStyle Style { get; set; }
			public Color Color;
		}
	}

	internal class SymbolPainter : Painter, IIngeoSymbolPainter
	{
		public override TIngeoPainterType PainterType
		{
			get { return TIngeoPainterType.IPT_SYMBOL; }
		}

		public TIngeoPicturePaintMethod PaintMethod { get; set; }
		public Color Color;

		internal override void Paint(PaintSurface surface, IngeoContour contour)
		{
			switch (PaintMethod)
			{
				case TIngeoPicturePaintMethod.IPPM_POLYGON:
				case TIngeoPicturePaintMethod.IPPM_POLYPOLYGON:
					surface.Draw(contour, null, new HatchBrush(HatchStyle.DiagonalCross, Color, System.Drawing.Color.Transparent));
					break;
				case TIngeoPicturePaintMethod.IPPM_POINTS:
					surface.DrawVertices(contour, Color);
					break;
				default:
					var pen = surface.CreatePen(Color, 0.3);
					pen.DashStyle = DashStyle.Dash;
					surface.Draw(contour, pen, null);
					break;
			}
		}
	}
}
