/*
 * Gives production code an optional hook that throws at named injection points when a
 * test-supplied predicate says so. The predicate is kept in a process-wide AppDomain slot through
 * TestHookSlot, so it can be published before this class is first used. The getter reads that slot
 * lazily, once, while Publish and the setter replace the local injector directly.
 */
using System;

namespace PostSharp.Platform;

/// <summary>
/// Provides access to a fault injector instance for embedding in production code.
/// </summary>
public static class FaultInjection
{
    internal const string SlotName = "PostSharp.Platform.FaultInjection.Injector";

    private static volatile IFaultInjector? injector;
    /// <summary>
    /// Once this is true the slot is never read again, so later slot changes reach this class only
    /// through Publish or the setter.
    /// </summary>
    private static volatile bool initialized;

    public static IFaultInjector? Injector
    {
        get
        {
            EnsureInitialized();
            return injector;
        }

        set
        {
            injector = value;
            initialized = true;
        }
    }

    public static void Publish(Func<string, bool>? shouldInject)
    {
        TestHookSlot.Publish(SlotName, shouldInject);
        Injector = Wrap(shouldInject);
    }

    private static void EnsureInitialized()
    {
        if (initialized)
            return;

        injector = Wrap(TestHookSlot.Read<Func<string, bool>>(SlotName));
        initialized = true;
    }

    private static IFaultInjector? Wrap(Func<string, bool>? shouldInject)
        => shouldInject is null
            ? null
            : new DelegateFaultInjector(shouldInject);

    private sealed class DelegateFaultInjector : IFaultInjector
    {
        private readonly Func<string, bool> shouldInject;

        public DelegateFaultInjector(Func<string, bool> shouldInject)
        {
            this.shouldInject = shouldInject;
        }

        public void Inject(string injectionPointName)
        {
            if (this.shouldInject(injectionPointName))
            {
                throw new InjectedFaultException(injectionPointName);
            }
        }
    }
}
