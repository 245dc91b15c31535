/*
 * Looks up a class's aggregated child classes. Find(MetadataClass) compares ChildClass by
 * reference. Both Need overloads go through MetadataList.Required, so a miss throws
 * ArgumentException instead of returning null.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	/// <summary>Классы-потомки (агрегированные) класса.</summary>
	public class MetadataChildRefList : MetadataList<MetadataChildRef>
	{
		public MetadataChildRef Find(MetadataClass childClass)
		{
			return Items.Find(item => item.ChildClass == childClass);
		}

		public MetadataChildRef Need(MetadataClass childClass)
		{
			return Required(Find(childClass), "Не найден класс-потомок \"{0}\".", childClass == null ? null : childClass.Name);
		}

		/// <summary>Потомок по имени класса (или IdentName).</summary>
		public MetadataChildRef Need(string childClassName)
		{
			// Either name matches, ignoring case, so "Sample/Line" and "Sample_Line" find the same
			// child.
			return Required(Items.Find(item => string.Equals(item.ChildClass.Name, childClassName, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(item.ChildClass.IdentName, childClassName, StringComparison.OrdinalIgnoreCase)), "Не найден класс-потомок \"{0}\".", childClassName);
		}
	}
}
