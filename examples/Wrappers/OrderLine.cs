/*
 * Abstract typed wrapper for Sample/OrderLine. Order links back to the owning order, and Quantity
 * and Price are nullable.
 */
using Sydaza.ObnoDex;

namespace ObnoDex.Data.Sample
{
	[ObnoDexClass("Sample/OrderLine")]
	public abstract class OrderLine : ObnoDexObject
	{
		public abstract Order Order { get; set; }
		public abstract string Product { get; set; }
		public abstract int? Quantity { get; set; }
		public abstract decimal? Price { get; set; }
	}
}
