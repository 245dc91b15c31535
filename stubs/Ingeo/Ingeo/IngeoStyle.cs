// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): a drawing style of the
// database file and its painters (<std-painter>, <symbol-painter>).
using System.Linq;
using System.Xml.Linq;

namespace Ingeo
{
	internal class IngeoStyle : DbElement, IIngeoStyle
	{
		internal IngeoStyle(XElement element) : base(element)
		{
		}

		public TIngeoStyleFlags Flags
		{
			get { return (bool?)FElement.Attribute("only-highlight") == true ? TIngeoStyleFlags.isfOnlyHighlight : 0; }
		}

		public int CreationClosing
		{
			get { return (int?)FElement.Attribute("creation-closing") ?? 0; }
		}

		public IIngeoPainters Painters
		{
			get { return new ItemList(FElement.Elements().Select(Painter.FromXml).Where(p => p != null)); }
		}

		/// <summary>Рисует контур теми рисовальщиками, что видны в масштабе поверхности.</summary>
		public void PaintContour(IIngeoPaintSurface surface, IIngeoContour contour, string text)
		{
			var target = (PaintSurface)surface;
			foreach (Painter painter in Painters)
				if (target.IsVisible(painter.VisibleMin, painter.VisibleMax))
					painter.Paint(target, (IngeoContour)contour);
		}
	}
}
