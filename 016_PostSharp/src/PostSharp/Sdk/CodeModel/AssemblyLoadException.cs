using System;
using System.Runtime.Serialization;
using PostSharp.Reflection;
using System.Security.Permissions;

namespace PostSharp.Sdk.CodeModel
{
  /// <summary>
  /// Exception thrown when a managed assembly cannot be loaded.
  /// </summary>
  [Serializable]
  public class AssemblyLoadException : UserException
  {
    private IAssemblyName assembly;
    private AssemblyLoadExceptionReason reason;

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException"/> class.
    /// </summary>
    [Obsolete]
    public AssemblyLoadException() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException"/> class
    /// with a specified error message.
    /// </summary>
    /// <param name="message">A message that describes the error.</param>
    [Obsolete]
    public AssemblyLoadException( string message )
      : base( message ) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException"/> class
    /// with a specified error message.
    /// </summary>
    /// <param name="message">A message that describes the error.</param>
    /// <param name="log">Log (fusion log).</param>
    /// <param name="reason">Load error reason.</param>
    /// <param name="assemblyName">Assembly name.</param>
    public AssemblyLoadException( string message, string log, AssemblyLoadExceptionReason reason, IAssemblyName assemblyName )
      : this(message, log, reason, assemblyName, null)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException"/> class
    /// with a specified error message and a reference to the inner exception that
    /// is the cause of this exception.
    /// </summary>
    /// <param name="message">A message that describes the error.</param>
    /// <param name="inner">
    /// The exception that is the cause of the current exception, or a null reference
    /// if no inner exception is specified.
    /// </param>
    [Obsolete]
    public AssemblyLoadException( string message, Exception inner )
      : base( message, inner ) { }


    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException"/>.
    /// </summary>
    /// <param name="message">Message.</param>
    /// <param name="log">Log (fusion log).</param>
    /// <param name="reason">Load error reason.</param>
    /// <param name="assemblyName">Assembly name.</param>
    /// <param name="inner"> The exception that is the cause of this exception, or <b>null</b>.</param>
    public AssemblyLoadException(string message, string log, AssemblyLoadExceptionReason reason, 
      IAssemblyName assemblyName, Exception inner)      
      : base(FormatMessage(message,log,reason), inner)
    {
      this.Reason = reason;
      this.Assembly = assemblyName;
    }

    private static string FormatMessage(string message, string log, AssemblyLoadExceptionReason reason)
    {

      switch (reason)
      {
        case AssemblyLoadExceptionReason.CannotLoadModule:
          message += " [Cannot load the module in the CLR]"; break;
        case AssemblyLoadExceptionReason.CultureMismatch:
          message += " [Culture mismatch]"; break;
        case AssemblyLoadExceptionReason.MixedAssembly:
          message += " [Mixed assemblies are not supported]"; break;
        case AssemblyLoadExceptionReason.ProcessorArchitectureMismatch:
          message += " [Processor architecture mismatch]"; break;
        case AssemblyLoadExceptionReason.PublicKeyMismatch:
          message += " [Public key mismatch]"; break;
        case AssemblyLoadExceptionReason.ShouldNotLoadAssembly:
          message += " [The assembly was not previously loaded]"; break;
        case AssemblyLoadExceptionReason.VersionMismatch:
          message += " [Version mismatch]"; break;
      }

      if (!string.IsNullOrEmpty(log))
        message = message + Environment.NewLine + 
            "============ PostSharp Assembly Loading Log ===================" + Environment.NewLine +
            log + 
            "===============================================================";

      return message;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AssemblyLoadException" /> class with serialized data.
    /// </summary>
    /// <param name="info">The object that holds the serialized object data.</param>
    /// <param name="context">The contextual information about the source or destination.</param>
    protected AssemblyLoadException(SerializationInfo info, StreamingContext context)
      :base (info, context)
    {
    }

    /// <summary>
    /// Gets the load error reason.
    /// </summary>
    public AssemblyLoadExceptionReason Reason
    {
      get { return this.reason; }
      private set { this.reason = value; }
    }

    /// <summary>
    /// Gets the assembly name.
    /// </summary>
    public IAssemblyName Assembly
    {
      get { return this.assembly; }
      private set { this.assembly = value; }
    }


 
  }
}
