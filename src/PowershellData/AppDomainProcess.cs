using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace PowershellData
{
	public class AppDomainProcess : CommonUtil
	{
		public AppDomain getAppDomain(string sessionId)
		{
			AppDomain result = null;
			// The cache is keyed by session id, so each session gets exactly one AppDomain, named
			// after that id. The lock is held from this check to the add below.
			try
			{
				Monitor.Enter(appDomainCache.SyncRoot);
				result = (AppDomain)appDomainCache[sessionId];
				if (result == null)
				{
					result = AppDomain.CreateDomain(sessionId);
					appDomainCache.Add(sessionId, result);
				}
			}
			finally
			{
				Monitor.Exit(appDomainCache.SyncRoot);
			}
			return result;
		}

		/// <summary>
		/// Every assembly request that cannot otherwise be resolved is answered with this bridge
		/// assembly. This lets types such as MSOnlineAppDomain load inside the new domains.
		/// </summary>
		public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs e)
		{
			return typeof(MSOnline).Assembly;
		}

		public static AppDomainProcess getInstance()
		{
			// The resolve handler is hooked only once, when the first instance is created.
			if (instance == null)
			{
				instance = new AppDomainProcess();
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AppDomainProcess.CurrentDomain_AssemblyResolve);
			}
			return instance;
		}

		public string sessionId;

		public string assemblyName;

		public string typeName;

		public object source;

		public ResolveEventArgs resolveArgs;

		public static Hashtable appDomainCache = new Hashtable();

		private static AppDomainProcess instance = null;
	}
}
