/*
 * Supplies objects for scripts. The COM-visible SqlSelectScriptRuntime offers the current user of
 * the handler's session and a Meta object. Meta reports the current user's context name and
 * forwards context-pattern checks to the ObjectInfoHandler.
 */
using Sydaza.Utils;
using System.Data.SqlClient;
using ObnoDex.MiddleTier.ObjectInfo;
using Sydaza.ObnoDex.Runtime;
using System.Runtime.InteropServices;

namespace ObnoDex.MiddleTier
{
	public class ScriptRuntimeMeta
	{
		private readonly ObjectInfoHandler FHandler;

		internal ScriptRuntimeMeta(ObjectInfoHandler handler)
		{
			FHandler = handler;
		}

		public string ContextName
		{
			get
			{
				return FHandler.CurrentUser.ContextName;
			}
		}

		public bool ContextContains(string contextName, string pattern)
		{
			return FHandler.ContextContains(contextName, pattern);
		}
	}

	[ComVisible(true)]
	public class SqlSelectScriptRuntime
	{
		private readonly ObjectInfoHandler FHandler;
		private ScriptRuntimeMeta FMeta;
		private readonly ScriptRuntimeCurrentUser FCurrentUser;

		internal SqlSelectScriptRuntime(ObjectInfoHandler handler)
		{
			FHandler = handler;
			FCurrentUser = new ScriptRuntimeCurrentUser(handler.Session);
		}

		public object CurrentUser
		{
			get { return FCurrentUser; }
		}

		public object Meta
		{
			// Meta is created on first access and reused afterwards, while CurrentUser is built in
			// the constructor.
			get { return FMeta ?? (FMeta = new ScriptRuntimeMeta(FHandler)); }
		}
	}
}
