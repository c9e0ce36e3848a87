using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Accessor interface for instances of a <see cref="RecordableAttribute"/>.
    /// </summary>
    public interface IRecordable
    {

        /// <summary>
        /// Returns a value determining whether the queried object has a recorder attached.
        /// This property automatically attaches a new tracker if <paramref name="autoAttach"/>
        /// is <c>true</c> and the object does not have a tracker attached.
        /// Since objects that don't have a tracker attached are considered NON-INSTRUMENTED,
        /// this effectively allows to dynamically declare types instrumented.
        /// </summary>
        [RecordingScopeAttribute( RecordingScopeOption.Skip )]
        bool HasRecorder( bool autoAttach );

        /// <summary>
        /// Gets or sets the recorder attached to the current object.
        /// </summary>
        [RecordingScopeAttribute( RecordingScopeOption.Skip )]
        Recorder Recorder { get; set; }


    }
}
