/*
 * Default backend options; ContextMaxLength sizes each backend's context string builder pool.
 */
namespace PostSharp.Patterns.Diagnostics
{
    public class LoggingBackendOptions
    {
        public virtual bool LogLevelIgnoredForSystemRecords => false;

        public int ContextMaxLength { get; set; } = 2048;
    }
}
