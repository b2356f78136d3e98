using System;

namespace Reflection
{
    /// <summary>
    /// Names this module: Module1.GetModuleHandle resolves tokens against the module that holds it.
    /// </summary>
    public class ReflectedType
    {
    }

    public class LifetimeState
    {
        public enum LifetimeStatus
        {
            NotStarted,
            Initialized
        }
    }

    public static class AppDomainEvents
    {
        public static class akn
        {
            // ************************************************************************
            // Procedure: ako
            // Purpose: Registers the handler for the unload of the current domain.
            // ************************************************************************

            public static void ako(EventHandler handler)
            {
                AppDomain.CurrentDomain.DomainUnload += handler;
            }
        }
    }
}
