/*
 * Abstract typed wrapper for Sample/Customer that declares Name and a nullable Kind.
 */
using Sydaza.ObnoDex;

namespace ObnoDex.Data.Sample
{
	[ObnoDexClass("Sample/Customer")]
	public abstract class Customer : ObnoDexObject
	{
		public abstract string Name { get; set; }
		public abstract int? Kind { get; set; }
	}
}
