using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// The default <see cref="OperationFormatter"/>: the name of a named operation, the name of the method of a method
    /// operation, otherwise the kind of operation.
    /// </summary>
    public sealed class DefaultOperationFormatter : OperationFormatter
    {
        /// <summary>
        /// Initializes a new <see cref="DefaultOperationFormatter"/>.
        /// </summary>
        public DefaultOperationFormatter() : base( null )
        {
        }

        /// <inheritdoc />
        protected override string FormatOperationDescriptor( IOperationDescriptor operation )
        {
            switch ( operation )
            {
                case null:
                    return null;

                case NamedOperationDescriptor named:
                    return named.Name;

                case MethodExecutionOperationDescriptor method:
                    return method.MethodName;

                default:
                    return operation.OperationKind.ToString();
            }
        }
    }

    /// <summary>
    /// The default <see cref="RecorderProvider"/>: one <see cref="Recorder"/> for every object.
    /// </summary>
    public sealed class DefaultRecorderProvider : RecorderProvider
    {
        private Recorder recorder;

        /// <summary>
        /// Initializes a new <see cref="DefaultRecorderProvider"/>.
        /// </summary>
        public DefaultRecorderProvider() : base( null )
        {
        }

        /// <inheritdoc />
        protected override Recorder GetRecorderCore( object obj ) => this.recorder ?? ( this.recorder = new Recorder() );
    }
}
