/*
 * Keeps one Hashtable per session id for the whole process, plus a table of per-session stop
 * flags. sysobj guards userRunSpaceHash in these methods, and callers lock sysobjStop around
 * reportStopStatus.
 */
using System;
using System.Collections;
using System.Threading;

namespace PowershellData
{
	public class ExchangeRunSpaceCache : CommonUtil
	{
		/// <summary>
		/// Returns null for an unknown id, and also when the lookup throws, e.g. on a null id.
		/// </summary>
		public static Hashtable getRunspaceHash(string sessionId)
		{
			Hashtable result = null;
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				result = (Hashtable)ExchangeRunSpaceCache.userRunSpaceHash[sessionId];
			}
			catch (Exception)
			{
				result = null;
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
			return result;
		}

		/// <summary>
		/// Hashtable.Add throws on a duplicate id. The exception is swallowed, so the first entry
		/// stays.
		/// </summary>
		public static void addRunSpaceHash(string sessionId, Hashtable runSpaceHash)
		{
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				ExchangeRunSpaceCache.userRunSpaceHash.Add(sessionId, runSpaceHash);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
		}

		public static void removeRunSpaceHash(string sessionId)
		{
			try
			{
				Monitor.Enter(ExchangeRunSpaceCache.sysobj);
				ExchangeRunSpaceCache.userRunSpaceHash.Remove(sessionId);
			}
			catch (Exception)
			{
			}
			finally
			{
				Monitor.Exit(ExchangeRunSpaceCache.sysobj);
			}
		}

		public static object sysobj = new object();

		public static object sysobjStop = new object();

		public static Hashtable userRunSpaceHash = new Hashtable();

		public static Hashtable reportStopStatus = new Hashtable();
	}
}
