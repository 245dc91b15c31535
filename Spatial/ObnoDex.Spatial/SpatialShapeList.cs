/*
 * Exposes the shapes of a map object as wrappers, each addressing its shape by position in the
 * object's Shapes collection. The list is filled once, from the shape count at construction.
 * Insert and Delete change both the Ingeo collection and the wrapper list, then renumber the
 * wrappers after the change point so that each wrapper's index keeps matching its position.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObnoDex.Spatial
{
	public class SpatialShape
	{
		public readonly SpatialObject Object;

		private int FIndex;
		private SpatialContour FContour;

		internal SpatialShape(SpatialObject spatialObject, int index)
		{
			Object = spatialObject;
			FIndex = index;
		}

		internal void SetIndex(int index)
		{
			FIndex = index;
		}

		#region Публикуемые свойства

		public string StyleId
		{
			// Style identifiers are returned in full form and stored in short form.
			get { return Object.Session.GetGlobalId(Object.MapObject.Shapes[FIndex].StyleID); }
			set { Object.MapObject.Shapes[FIndex].StyleID = Object.Session.GetLocalId(value); }
		}

		/// <summary>
		/// A shape counts as decoration when it does not define geometry.
		/// </summary>
		public bool IsDecoration { get { return Object.MapObject.Shapes[FIndex].DefineGeometry == false; } }

		public SpatialContour Contour
		{
			get
			{
				if (FContour == null)
				{
					// The contour wrapper is created once per shape wrapper and reused afterwards.
					FContour = new SpatialContour(Object.MapObject.Shapes[FIndex].Contour);
				}

				return FContour;
			}
		}

		internal int Index
		{
			get { return FIndex; }
		}

		#endregion
	}

	public class SpatialShapeList : IEnumerable<SpatialShape>
	{
		public readonly SpatialObject Object;

		private List<SpatialShape> FItems = new List<SpatialShape>();

		internal SpatialShapeList(SpatialObject obj)
		{
			Object = obj;

			int indexes = obj.MapObject.Shapes.Count;
			for (int i = 0; i < indexes; i++)
			{
				FItems.Add(new SpatialShape(obj, i));
			}
		}

		#region Публикуемые свойства

		public int Count { get { return FItems.Count; } }

		public SpatialShape this[int index] { get { return FItems[index]; } }

		/// <summary>
		/// For example, with three shapes, Insert(1, s) puts the new shape at position 1 and
		/// renumbers the former 1 and 2 to 2 and 3, while index -1 appends at position 3.
		/// </summary>
		public SpatialShape Insert(int index, string styleId)
		{
			// Индекс -1 означает добавление тела в конец списка.
			if (index == -1)
			{
				index = FItems.Count;
			}

			// Вставляем тело в заданную позицию списка
			Object.MapObject.Shapes.Insert(index, Object.Session.GetLocalId(styleId));

			SpatialShape ss = new SpatialShape(Object, index);
			FItems.Insert(index, ss);
			for (int i = index + 1; i < FItems.Count; i++)
			{
				FItems[i].SetIndex(i);
			}

			return ss;
		}

		/// <summary>
		/// For example, with three shapes, Delete(0) removes the first one and the remaining
		/// wrappers become 0 and 1.
		/// </summary>
		public void Delete(int index)
		{
			// Удаляем тело картографического объекта.
			Object.MapObject.Shapes[index].Delete();

			FItems.RemoveAt(index);
			for (int i = index; i < FItems.Count; i++)
			{
				FItems[i].SetIndex(i);
			}
		}

		public SpatialShape FindByStyle(string styleId)
		{
			// The argument is normalized to full form so that both short and full inputs can match
			// StyleId, which returns full form; the comparison is exact and the first match wins.
			styleId = Object.Session.GetGlobalId(styleId);

			int itemsCount = FItems.Count;
			for (int i = 0; i < itemsCount; i++)
			{
				SpatialShape ss = FItems[i];
				if (ss.StyleId == styleId)
				{
					return ss;
				}
			}

			return null;
		}

		#endregion

		#region IEnumerable<SpatialShape> Members

		IEnumerator<SpatialShape> IEnumerable<SpatialShape>.GetEnumerator()
		{
 			return FItems.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return FItems.GetEnumerator();
		}

		#endregion
	}
}
