/*
 * Creates a named mutex whose name is a fixed prefix plus the hex MD5 of the escaped identifier
 * parts. The mutex is not owned at creation, so callers must acquire it themselves. A creation
 * failure goes to the derived class and returns null.
 */
using System;
using System.Threading;

namespace PostSharp.Sdk.Utilities
{
  internal abstract class GlobalLockHelper
  {
    private const string mutexNamePrefix = "PostSharp.Global.";

    public Mutex GetGlobalMutex(params object[] identifierParts)
    {
      string mutexName = mutexNamePrefix + HashHelper.GetStringHash( HashHelper.GetIdentifierString(identifierParts) );
      try
      {
        return new Mutex( false, mutexName );
      }
      catch ( Exception ex )
      {
        this.ReportMutexException( mutexName, ex );
        return null;
      }
    }

    protected abstract void ReportMutexException( string mutexName, Exception ex );
  }
}
