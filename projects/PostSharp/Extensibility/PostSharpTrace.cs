using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// A category of the build-time trace, in the form that the older weaver code and the licensing classes use:
    /// its lines are written only when the category is enabled (see <see cref="BuildTimeLogger.Initialize"/>).
    /// </summary>
    public sealed class PostSharpTrace
    {
        public PostSharpTrace( string category )
        {
            this.Category = category;
        }

        public string Category { get; }

        public bool Enabled
        {
            get { return BuildTimeLogger.GetLogger( this.Category ) != null; }
        }

        public void WriteLine( string format, params object[] args )
        {
            BuildTimeLogger.GetLogger( this.Category )?.WriteLine( format, args );
        }
    }
}
