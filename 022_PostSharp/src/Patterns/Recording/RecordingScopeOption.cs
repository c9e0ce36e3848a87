namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Values of the <see cref="RecordingScopeAttribute"/> aspect.
    /// </summary>
    public enum RecordingScopeOption
    {
        /// <summary>
        /// The scope is not completely changed.
        /// </summary>
        Default = 0,

        /// <summary>
        /// No operations are recorded and replay recording into a <see cref="Recorder"/> is
        /// prohibited. However the changes can become part of larger records if they occur
        /// within a custom scope marking the current thread as implementing atomic scopes.
        /// </summary>
        Skip = 1,


        /// <summary>
        /// Indicates that operations occurring withing the range are implemented using
        /// atomic private scope recording operations. This allows to override the behavior
        /// enforced by <see cref="RecordableAttribute.DefaultRecordingScope"/>.
        /// </summary>
        Atomic = 2,

        /// <summary>
        /// The name of <see cref="Default"/> in later versions: the method opens a scope when no scope is open.
        /// </summary>
        Implicit = Default
    }
}
