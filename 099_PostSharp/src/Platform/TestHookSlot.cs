/*
 * Stores and reads test hooks as named AppDomain data, wrapping each access in a session-local
 * named mutex when one can be created. The mutex is best effort: if creation fails, or the wait
 * times out after ten seconds, the action still runs, and the mutex is released only when it was
 * acquired.
 */
using System;
using System.Threading;

namespace PostSharp.Platform;

internal static class TestHookSlot
{
    private const string lockName = @"Local\PostSharp-TestHooks-Initialization";
    private const int lockTimeoutMilliseconds = 10000;

    public static void Publish(string slotName, object? value)
        => WithLock(() => AppDomain.CurrentDomain.SetData(slotName, value));

    public static T? Read<T>(string slotName)
        where T : class
    {
        T? result = null;

        // A stored object of another type yields null through the as cast.
        WithLock(() => result = AppDomain.CurrentDomain.GetData(slotName) as T);

        return result;
    }

    private static void WithLock(Action action)
    {
        using var systemLock = TryCreateLock();

        if (systemLock is null)
        {
            action();
            return;
        }

        var hasLock = false;

        try
        {
            try
            {
                hasLock = systemLock.WaitOne(lockTimeoutMilliseconds);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so it must be released
                // like a normal acquisition.
                hasLock = true;
            }

            action();
        }
        finally
        {
            if (hasLock)
            {
                try
                {
                    systemLock.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }
        }
    }

    private static Mutex? TryCreateLock()
    {
        try
        {
            return new Mutex(initiallyOwned: false, lockName);
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
    }
}
