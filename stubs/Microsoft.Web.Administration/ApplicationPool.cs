// Stand-in for IIS's Microsoft.Web.Administration.ApplicationPool (IIS 7 and later, Windows only).
// There is no IIS on this machine: a pool cannot be had, and using it reports that.
namespace Microsoft.Web.Administration
{
	public sealed class ApplicationPool
	{
		private ApplicationPool()
		{
		}

		public string ManagedRuntimeVersion
		{
			set { throw ServerManager.NotAvailable(); }
		}
	}
}
