using PostSharp.Patterns.Contracts;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Recording
{

    /// <summary>
    /// Gives access to the default <see cref="Recorder"/> as well as the default <see cref="RecorderProvider"/> and
    /// <see cref="OperationFormatter"/>.
    /// </summary>
    public static class RecordingServices
    {
        static OperationFormatter operationFormatter;


        static RecorderProvider recorderProvider;


        static RecordingServices()
        {
            OperationFormatter = new DefaultOperationFormatter();
            RecorderProvider = new DefaultRecorderProvider();
        }

        /// <summary>
        /// Gets the default <see cref="Recorder"/> for the <see cref="RecordingServices.RecorderProvider"/>.
        /// </summary>
        public static Recorder DefaultRecorder => RecorderProvider.GetRecorder( null );

        /// <summary>
        /// Gets or sets the global <see cref="OperationFormatter"/>.
        /// </summary>
        /// <remarks>
        /// The default value is <see cref="DefaultOperationFormatter" />.
        /// </remarks>
        [Required]
        public static OperationFormatter OperationFormatter
        {
            get { return operationFormatter; }
            set { operationFormatter = value; }
        }

        /// <summary>
        /// Gets or sets the global default <see cref="RecorderProvider"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The currently used provider is <see cref="DefaultRecorderProvider" />, which
        /// can be configured by adding more providers in its <see cref="DefaultRecorderProvider.ComponentProviders"/>
        /// collection.
        /// </para>
        /// </remarks>
        [Required]
        public static RecorderProvider RecorderProvider
        {
            get { return recorderProvider; }
            set { recorderProvider = value; }
        }
    }
}
