/*
 * Text logging options for the audit backend, with indentation set to zero.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    public class AuditBackendOptions : TextLoggingBackendOptions
    {
        public AuditBackendOptions()
        {
            this.IndentSpaces = 0;
        }
    }
}
