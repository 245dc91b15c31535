namespace Sydaza.ObnoDex
{
	/// <summary>
	/// Base contract for every wrapper. Deleted reports a mark set by Delete, not removal of the
	/// data. ToString(viewName) renders the object through the named view.
	/// </summary>
	public interface IObnoDexObject
	{
		#region bool IsNull { get; }

		/// <summary>
		/// Возвращает признак отсутствия данных объекта.
		/// </summary>
		bool IsNull { get; }

		#endregion
		#region bool Deleted { get; }

		/// <summary>
		/// Возвращает true если данные объекта оменены для удаления, иначе false.
		/// </summary>
		bool Deleted { get; }

		#endregion
		#region string Id { get; }

		/// <summary>
		/// Получает идентификатор объекта.
		/// </summary>
		string Id { get; }

		#endregion
		#region string ClassName { get; }

		/// <summary>
		/// Получает имя класса, экземпляром которого является данный объект.
		/// </summary>
		string ClassName { get; }

		#endregion
		//
		// Public methods
		//
		#region void Delete();

		/// <summary>
		/// Отменяет данные объекта для удаления.
		/// </summary>
		void Delete();

		#endregion

		//
		// Public properties
		//
		#region ObnoDexSession Session { get; }

		/// <summary>
		/// Получает сессию, ассоциированную с объектом.
		/// </summary>
		ObnoDexSession Session { get; }

		#endregion

		#region string ToString(string viewName);

		/// <summary>
		/// Отображает данные объекта в представлении с указанным именем.
		/// </summary>
		/// <param name="viewName">имя представления, в котором будут отображены данные объекта.</param>
		/// <returns>представление объекта с заданным именем.</returns>
		string ToString(string viewName);

		#endregion
	}
}
