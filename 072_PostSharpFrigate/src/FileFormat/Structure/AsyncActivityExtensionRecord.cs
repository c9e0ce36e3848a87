using System;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Extension of an <see cref="ActivityRecord"/> that represents a <b>logical activity</b>. A logical activity may
    /// consist of several <b>activity segments</b>. Every such segment is represented by an <see cref="ActivityRecord"/>
    /// that is extended with <see cref="AsyncActivitySegmentExtensionRecord"/>. Every such segment, except the first
    /// one, references a <i>predecessor</i>. The submitter of a TPL activity computes these relationships at runtime
    /// because only the submitter knows why an activity should be considered a continuation of another activity.
    ///
    /// <para>For example, consider the following code:</para>
    ///
    /// <code>
    /// var task = Task.Run(()=> DoWork());
    /// task.ContinueWith(t => DoMoreWork();
    /// task.ContinueWith(t => DoDifferentMoreWork(); // second continuation of the same parent
    /// </code>
    ///
    /// TPL will create three <see cref="TaskRecord"/>. Two of them are considered segments of the same logical activity.
    ///
    /// In another case (async methods), the submitter has no way to know how many continuations will be there, because
    /// it is not known what await statements follow. Therefore, in this case, each continuation is represented by
    /// a separate activity with a <see cref="AsyncActivityExtensionRecord"/>, so merging of the activities is deferred to
    /// this stage.
    /// <para>For example, consider the following code:</para>
    ///
    /// <code>
    /// async Task MainAsync()
    /// {
    ///     await Task.Delay(500); // Suspended
    ///     await Task.Delay(500); // Suspended
    ///     MessageBox.Show("Hello World");
    /// }
    /// _ = MainAsync();
    /// // MainAsync returns prematurely at the first suspension point
    /// </code>
    ///
    /// Upon the first suspension, the rest of the async method is represented by separate activity (with an extension).
    /// The same is repeted at the second suspension so we end up with three segments.
    /// </summary>
    internal unsafe struct AsyncActivityExtensionRecord : ILogFileRecord
    {
        /// <summary>
        /// Total number of activity segments in the whole logical activity.
        /// </summary>
        public int SegmentCount;

        RecordKind ILogFileRecord.RecordKind => RecordKind.AsyncActivityExtension;

        int? ILogFileRecord.FixedRecordSize => sizeof(AsyncActivityExtensionRecord);

        bool ILogFileRecord.IsExtensible => true;
    }
}
