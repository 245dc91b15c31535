// Stand-in for IIS's Microsoft.Web.Administration.ApplicationPoolCollection (IIS 7 and later, Windows only).
// There is no IIS on this machine: the collection cannot be had, and using it reports that.
namespace Microsoft.Web.Administration
{
	public sealed class ApplicationPoolCollection
	{
		private ApplicationPoolCollection()
		{
		}

		public ApplicationPool this[string name]
		{
			get { throw ServerManager.NotAvailable(); }
		}
	}
}
