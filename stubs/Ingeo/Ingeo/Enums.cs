// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): the enums Spatial uses.
using System;

namespace Ingeo
{
	/// <summary>
	/// Отношение первого контура ко второму; биты совпадают с ObnoDex.Spatial.SpatialRelation.
	/// </summary>
	[Flags]
	public enum TIngeoContourRelation
	{
		cmrNotRelated = 0,
		/// <summary>Внутренности контуров пересекаются.</summary>
		cmrIncludes = 1,
		/// <summary>Первый контур лежит во втором.</summary>
		cmrIncludedTo = 2,
		/// <summary>Первый контур содержит второй.</summary>
		cmrContains = 4,
		/// <summary>Контуры касаются, не пересекаясь внутренностями.</summary>
		cmrDoesNotContain = 8
	}

	public enum TIngeoObjectClass { ICT_Contour, ICT_Image, ICT_StdPainter }

	public enum TIngeoPainterType { ptAll, IPT_STD, IPT_SYMBOL }

	public enum TIngeoPicturePaintMethod { IPPM_POLYGON, IPPM_POLYPOLYGON, IPPM_POINTS, IPPM_POLYLINE }

	[Flags]
	public enum TIngeoStyleFlags { isfOnlyHighlight = 1 }
}
