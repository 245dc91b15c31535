// Stand-in for IIS's Microsoft.Web.Administration.ServerManager (IIS 7 and later, Windows only).
// There is no IIS on this machine: creating a ServerManager reports that.
using System;

namespace Microsoft.Web.Administration
{
	public sealed class ServerManager : IDisposable
	{
		public ServerManager()
		{
			throw NotAvailable();
		}

		public ApplicationPoolCollection ApplicationPools
		{
			get { throw NotAvailable(); }
		}

		public void CommitChanges()
		{
			throw NotAvailable();
		}

		public void Dispose()
		{
		}

		internal static Exception NotAvailable()
		{
			return new PlatformNotSupportedException("IIS недоступен: Microsoft.Web.Administration работает только в Windows с IIS 7 или выше (здесь заглушка).");
		}
	}
}
