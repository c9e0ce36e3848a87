/*
 * Lets production code call named synchronization points that tests can hook into, using the same
 * lazy AppDomain-slot pattern as fault injection. A published Action<string> is wrapped in a
 * provider whose SyncPoint simply forwards the name. Publishing null clears the provider, and the
 * getter reads the slot only until the first read or assignment.
 */
using System;

namespace PostSharp.Platform;

/// <summary>
/// Provides access to a test-only synchronization provider for embedding in production code.
/// </summary>
public static class TestSynchronization
{
    internal const string SlotName = "PostSharp.Platform.TestSynchronization.Provider";

    private static volatile ITestSynchronizationProvider? provider;
    private static volatile bool initialized;

    public static ITestSynchronizationProvider? Provider
    {
        get
        {
            EnsureInitialized();
            return provider;
        }
        set
        {
            provider = value;
            initialized = true;
        }
    }

    public static void Publish(Action<string>? syncPoint)
    {
        TestHookSlot.Publish(SlotName, syncPoint);
        // Assigning through the property marks the class initialized, so the slot just written is
        // not read back.
        Provider = Wrap(syncPoint);
    }

    private static void EnsureInitialized()
    {
        if (initialized)
            return;

        provider = Wrap(TestHookSlot.Read<Action<string>>(SlotName));
        initialized = true;
    }

    private static ITestSynchronizationProvider? Wrap(Action<string>? syncPoint)
        => syncPoint is null
            ? null
            : new DelegateSynchronizationProvider(syncPoint);

    private sealed class DelegateSynchronizationProvider : ITestSynchronizationProvider
    {
        private readonly Action<string> syncPoint;

        public DelegateSynchronizationProvider(Action<string> syncPoint)
        {
            this.syncPoint = syncPoint;
        }

        public void SyncPoint(string synchronizationPointName)
        {
            this.syncPoint(synchronizationPointName);
        }
    }
}
