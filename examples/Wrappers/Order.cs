using System;
using Sydaza.ObnoDex;

namespace ObnoDex.Data.Sample
{
	// The shape that 004's WrappersCodeGenerator prints for Sample/Order (the members this example uses), and the view "full".
	[ObnoDexClass("Sample/Order")]
	public abstract class Order : ObnoDexObject
	{
		public abstract string Number { get; set; }
		public abstract DateTime? Date { get; set; }
		public abstract decimal? Amount { get; set; }
		public abstract bool? Closed { get; set; }
		public abstract Customer Customer { get; set; }
		public abstract ObnoDexChildList<OrderLine> Lines { get; }

		// The object view "full" of the metadata.
		[ObnoDexObjectView("full")]
		public abstract string Full { get; }
	}
}
