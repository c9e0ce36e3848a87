/*
 * Exposes a recordable object's initialization status and its real recorder.
 */
namespace PostSharp.Patterns.Recording
{
    internal interface IRecordableController
    {
        RecordableAttribute.InitializationStatus InitializationStatus { get; }

        Recorder GetRealRecorder();
    }
}
