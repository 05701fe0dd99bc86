/*
 * Keeps a process-wide stack of EventHandler delegates and invokes them when the current AppDomain
 * unloads or the process exits. The static constructor creates the lock before the single
 * instance, whose constructor attaches one callback to both events. AddHandler pushes under that
 * lock, and the callback walks the stack under the same lock, so registration and invocation never
 * interleave.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace ModuleSupport
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
	    {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            // The stack is not emptied after a walk, so each of the two events runs every
            // registered handler.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Passing lockTaken by ref lets the finally block release the lock only if it was
                // actually acquired.
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the delegate's target ahead of time for constrained execution during
                // shutdown.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // This is assigned before the instance is built, so the lock exists before any
            // AddHandler call or unload callback can use it.
            @lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            lock (@lock)
            {
                // Enumerating a Stack yields the newest item first, so if A and then B were added,
                // B runs before A.
                foreach (EventHandler handler in this)
                    handler(source, arguments);
            }
        }
    }
}
