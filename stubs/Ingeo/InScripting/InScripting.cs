// Stand-in for the Ingeo GIS COM API (type library InScripting; Windows only, not to be had here):
// the pen and brush of a standard painter as Spatial uses them.
namespace InScripting
{
	public enum TInPenStyle { ips_solid, ips_clear }

	public enum TInBrushStyle { ibs_solid, ibs_clear }

	public interface IInPen
	{
		TInPenStyle Style { get; set; }
		/// <summary>Цвет в виде BGR (0x00BBGGRR).</summary>
		int Color { get; set; }
		double WidthInMM { get; set; }
	}

	public interface IInBrush
	{
		TInBrushStyle Style { get; set; }
	}
}
