using System;

namespace PostSharp.Settings
{
  /// <summary>
  /// Custom attribute that should be set onto methods that are not run on the user interface of the application and therefore
  /// do not need to be monitored for potential freezing of the UI thread.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NoThreadMonitoringAttribute : Attribute
  {
  }
}
