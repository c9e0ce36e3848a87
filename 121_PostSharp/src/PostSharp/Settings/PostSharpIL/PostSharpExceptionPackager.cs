/*
 * Implements the exception-packager abstraction by calling the SDK's static ExceptionPackager,
 * converting the abstract report kind to the SDK kind first, so an unmapped kind throws before
 * anything is reported.
 */
using System;
using PostSharp.Settings.Abstractions;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.PostSharpIL
{
  internal class PostSharpExceptionPackager : IExceptionPackager
  {
    public void ReportException(Exception exception, AbstractExceptionReportingKind reportKind = AbstractExceptionReportingKind.AskDeveloper)
    {
      ExceptionPackager.ReportException(exception, reportKind.FromAbstract());
    }

    public bool ShouldReportException(Exception exception)
    {
      return ExceptionPackager.ShouldReportException(exception);
    }
  }
}
