/*
 * Converts between the SDK's reporting enums and the settings abstraction's enums as extension
 * methods, mapping Yes, No and Ask to SilentAccept, SilentIgnore and Prompt and back. A value with
 * no counterpart throws instead of falling back to a default.
 */
using System;
using PostSharp.Sdk.User;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
  internal static class PostSharpEnumMappings
  {
    /// <summary>
    /// This direction never yields AbstractReportingAction.Default, because only the three SDK
    /// values are mapped.
    /// </summary>
    public static AbstractReportingAction ToAbstract( this ReportingAction reportingAction )
    {
      switch ( reportingAction )
      {
        case ReportingAction.Yes:
          return AbstractReportingAction.SilentAccept;
        case ReportingAction.No:
          return AbstractReportingAction.SilentIgnore;
        case ReportingAction.Ask:
          return AbstractReportingAction.Prompt;
      }

      // Reached only for values outside the three named members, such as an integer cast to
      // ReportingAction.
      throw new ArgumentOutOfRangeException( nameof( reportingAction ), reportingAction, null );
    }

    public static ReportingAction FromAbstract( this AbstractReportingAction reportingAction )
    {
      switch ( reportingAction )
      {
        case AbstractReportingAction.SilentAccept:
          return ReportingAction.Yes;
        case AbstractReportingAction.SilentIgnore:
          return ReportingAction.No;
        case AbstractReportingAction.Prompt:
          return ReportingAction.Ask;
        // Default has no SDK counterpart, so it gets NotSupportedException, unlike unknown values,
        // which get ArgumentOutOfRangeException.
        case AbstractReportingAction.Default:
          throw new NotSupportedException();
        default:
          throw new ArgumentOutOfRangeException( nameof( reportingAction ), reportingAction, null );
      }
    }

    /// <summary>
    /// Only AskDeveloper and ForcedSubmission are mapped, and only from the abstract kind to the
    /// SDK kind.
    /// </summary>
    public static ExceptionReportingKind FromAbstract( this AbstractExceptionReportingKind exceptionReportingKind )
    {
      switch ( exceptionReportingKind )
      {
        case AbstractExceptionReportingKind.AskDeveloper:
          return ExceptionReportingKind.AskDeveloper;
        case AbstractExceptionReportingKind.ForcedSubmission:
          return ExceptionReportingKind.ForcedSubmission;
        default:
          throw new ArgumentOutOfRangeException( nameof( exceptionReportingKind ), exceptionReportingKind, null );
      }
    }
  }
}
