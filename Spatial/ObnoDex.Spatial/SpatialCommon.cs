using System;

namespace ObnoDex.Spatial
{
	/// <summary>
	/// Values are distinct bits, so several relations can be combined with OR, e.g. Intersected |
	/// Touched = 9. No member is zero.
	/// </summary>
	[Flags]
	public enum SpatialRelation
		{
		/// <summary>
		/// Пересекаются.
		/// </summary>
		Intersected		= 1,

		/// <summary>
		/// Первый содержит второй.
		/// </summary>
		ContainedIn		= 2,

		/// <summary>
		/// Второй содержит первый.
		/// </summary>
		Contains		= 4,

		/// <summary>
		/// Касаются.
		/// </summary>
		Touched			= 8
		}

	public enum ContourOperation
		{
		/// <summary>
		/// Объединение.
		/// </summary>
		Union,

		/// <summary>
		/// Вычитание.
		/// </summary>
		Subtract,

		/// <summary>
		/// Пересечение.
		/// </summary>
		Intersect
		}

	public enum SetLinkConflictResolution
		{
		/// <summary>
		/// Использовать семантические данные.
		/// </summary>
		UseSemData,

		/// <summary>
		/// Использовать свойство данных.
		/// </summary>
		UseDataProperty,

		/// <summary>
		/// Ошибка.
		/// </summary>
		RaiseError
		}

	/// <summary>
	/// None is zero, the default value of this type.
	/// </summary>
	public enum SpatialImageMark
		{
		/// <summary>
		/// Отсутствует.
		/// </summary>
		None,

		/// <summary>
		/// Закрашенный.
		/// </summary>
		Opaque,

		/// <summary>
		/// Прозрачный.
		/// </summary>
		Hollow
		}

	public enum SpatialImageLegend
		{
		/// <summary>
		/// Отсутствует.
		/// </summary>
		None,

		/// <summary>
		/// Все.
		/// </summary>
		All,

		/// <summary>
		/// Только использованные начертания.
		/// </summary>
		Used
		}

	/// <summary>
	/// Unknown is zero, so a default or uninitialized value reads as Unknown.
	/// </summary>
	public enum SpatialLayerGroupItemType
		{
		/// <summary>
		/// Неизвестный.
		/// </summary>
		Unknown,

		/// <summary>
		/// Слой.
		/// </summary>
		Layer,

		/// <summary>
		/// Растровая слой карты.
		/// </summary>
		RasterMap
		}

	/// <summary>
	/// This is a value type, so assignment copies Begin, End and Convexity together.
	/// </summary>
	public struct Edge2D
		{
		/// <summary>
		/// Начальная точка.
		/// </summary>
		public Point2D Begin;

		/// <summary>
		/// Конечная точка.
		/// </summary>
		public Point2D End;

		/// <summary>
		/// Выпуклость.
		/// </summary>
		public double Convexity;
		}
}
