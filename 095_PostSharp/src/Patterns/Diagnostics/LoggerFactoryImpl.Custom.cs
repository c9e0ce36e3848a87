/*
 * Maps the legacy factory interfaces onto LoggingServices.Roles: each call looks up the role by
 * name, then returns either that role's abstract source for the given type or the role entry
 * itself.
 */
using System;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;

namespace PostSharp.Patterns.Diagnostics
{
  internal sealed partial class LoggerFactoryImpl
#pragma warning disable 612, 618
      :  ILoggerFactory, ILoggerFactoryProvider
#pragma warning restore 612, 618
  {
    public static readonly LoggerFactoryImpl Instance = new LoggerFactoryImpl();

    /// <summary>
    /// Private, so Instance is the only object of this class.
    /// </summary>
    private LoggerFactoryImpl()
    {
    }
    
    ILogger ILoggerFactory.GetLogger( string role, Type type )
    {
      return LoggingServices.Roles[role].GetAbstractSource( type);
    }

    ILoggerFactory2 ILoggerFactoryProvider.GetLoggerFactory( string role )
    {
      return LoggingServices.Roles[role];
    }
  }
}
