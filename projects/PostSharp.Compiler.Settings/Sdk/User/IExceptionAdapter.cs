using System;
using System.Xml;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// Describes an exception in a report (<see cref="ExceptionPackager.ReportException(Exception, IExceptionAdapter)"/>):
    /// its type, stack trace and XML description. In no part; written from its implementations (095's standard adapter,
    /// 034's adapter of the exceptions that the debugger extension caught in the debugged process).
    /// </summary>
    public interface IExceptionAdapter
    {
        string GetTypeFullName( Exception ex );

        string GetStackTrace( Exception ex );

        void WriteException( XmlWriter writer, Exception ex );
    }
}
