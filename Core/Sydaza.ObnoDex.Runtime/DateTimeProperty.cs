/*
 * A DateTime-typed property view whose behaviour all comes from ValueProperty.
 */
using System;

namespace Sydaza.ObnoDex.Runtime
{
	public class DateTimeProperty : ValueProperty<DateTime>
	{
		internal DateTimeProperty(DataObject obj, MetadataProperty metadata)
			: base(obj, metadata)
		{
		}
	}
}
