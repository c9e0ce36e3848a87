/*
 * Exception for a failed assembly load that carries the requested assembly name, a match-failure
 * reason, a log and a short message. The main constructor appends a bracketed text for the reason
 * both to the base exception message and to ShortMessage. When the reason passed is None, it takes
 * Reason from AssemblyLoadHelper.LastExceptionReason, which AssemblyComparer sets on a culture
 * mismatch. The messages are still built from the None passed in, so they get no bracketed text.
 * The shorter constructors set none of the four added properties.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
  /// <remarks>
  /// Do not confuse with <see cref="System.Reflection.ReflectionTypeLoadException" />.
  /// </remarks>
  [Serializable]
  public class AssemblyLoadException : UserException
  {
    public AssemblyLoadException( string message, string log, AssemblyMatchResult reason, IAssemblyName assemblyName )
        :this(message, log, reason, assemblyName, null)
    {
    }

    public AssemblyLoadException(string message, string log, AssemblyMatchResult reason, IAssemblyName assemblyName, Exception inner)
      : base(GetMessage(message, reason), inner)
    {
            // For example, a call with None right after a culture mismatch ends with Reason
            // CultureMismatch but a message without " [Culture mismatch]".
            if (reason != AssemblyMatchResult.None) {
                Reason = reason;
            }
            else {
                Reason = AssemblyLoadHelper.LastExceptionReason;
            }
      this.Assembly = assemblyName;
      this.ShortMessage = AppendReason(message, reason);
      this.Log = log;
    }

    private static string GetMessage( string message, AssemblyMatchResult reason )
    {
      message = AppendReason(message, reason);
      return message;
    }

    private static string AppendReason( string message, AssemblyMatchResult reason )
    {
      // Any reason not listed, None included, leaves the message unchanged. For example, "Cannot
      // load X" with VersionMismatch becomes "Cannot load X [Version mismatch]".
      switch ( reason )
      {
        case AssemblyMatchResult.CannotLoadModule:
          message += " [Cannot load the module in the CLR]";
          break;

        case AssemblyMatchResult.CultureMismatch:
          message += " [Culture mismatch]";
          break;

        case AssemblyMatchResult.MixedAssembly:
          message += " [Mixed assemblies are not supported]";
          break;

        case AssemblyMatchResult.ProcessorArchitectureMismatch:
          message += " [Processor architecture mismatch]";
          break;

        case AssemblyMatchResult.PublicKeyMismatch:
          message += " [Public key mismatch]";
          break;

        case AssemblyMatchResult.ShouldNotLoadAssembly:
          message += " [The assembly was not previously loaded]";
          break;

        case AssemblyMatchResult.VersionMismatch:
          message += " [Version mismatch]";
          break;
      }
      return message;
    }

    /// <summary>
    /// This constructor reads none of Assembly, Reason, ShortMessage or Log from info.
    /// </summary>
    protected AssemblyLoadException( SerializationInfo info, StreamingContext context )
      : base( info, context )
    {
    }

    /// <summary>
    /// Set only by the two constructors that take a reason; null otherwise.
    /// </summary>
    public IAssemblyName Assembly { get; private set; }

    public AssemblyMatchResult Reason { get; private set; }

    public string ShortMessage { get; private set; }

    public string Log { get; private set; }

    public AssemblyLoadException()
    {
    }

    public AssemblyLoadException( string message )
      : base( message )
    {
    }

    public AssemblyLoadException( string message, Exception innerException )
      : base( message, innerException )
    {
    }
  }
}
