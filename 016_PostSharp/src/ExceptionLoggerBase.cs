/*
 * Gives exception loggers a named mutex tied to a list of values, and routes creation failures to
 * the subclass's critical-failure report.
 */
using System;
using System.Threading;

internal abstract class ExceptionLoggerBase
{


    protected abstract void ReportCriticalFailure(string message,
                                                  Exception e);

    public Mutex CreateTimelineMutex(params object[] objects)
    {
        // The same values always give the same name, so separate processes share one mutex.
        string mutexName = "PostSharp.Global." + HashUtility.ComputeHash(HashUtility.FormatMessage(objects));

        try
        {
            return new Mutex(false, mutexName);
        }
        catch (Exception e)
        {
            this.ReportCriticalFailure(mutexName, e);
            // Callers must handle a null mutex.
            return null;
        }
    }
}
