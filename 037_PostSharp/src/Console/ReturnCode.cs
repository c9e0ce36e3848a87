#region Using Directives using System;

#endregion

namespace PostSharp.Console
{
  /// <summary>
  /// PostSharp command-line return codes.
  /// </summary>
  enum ReturnCode
  {
    Success = 0,
    InvalidCommandLine = 10,
    Error = 11,
    Exception = 12,
    DisappointingMessages = 13,
  } ;
}
