/*
 * Keeps one process-wide stack of cleanup handlers that run when the current application domain
 * unloads or the process exits. Callers register through AddHandler on the static instance, and
 * one callback serves both events, walking the stack under the same lock that registration uses.
 * An exception type for OpenMP use across several application domains is declared beside it.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock = new object();
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate serves both events, so every registered handler runs whenever either
            // event fires, and the stack is not emptied afterwards.
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Entering inside the try with lockTaken lets the finally release the lock only if
                // it was actually acquired.
                Monitor.Enter(@lock, ref lockTaken);
                // Enumerating a Stack yields the newest entry first, so handlers run in reverse
                // order of registration.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time for the constrained region in which
                // SingletonDomainUnload calls it.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
