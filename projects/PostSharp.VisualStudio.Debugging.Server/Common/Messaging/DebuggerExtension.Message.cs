using PostSharp.VisualStudio.Debugging.Common.Messaging;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public static partial class DebuggerExtension
    {
        /// <summary>
        /// The codes of the custom messages as the IDE-side debugger client (034) names them. In no part; written from
        /// the client's uses, with the codes the extension sends and reads: the options and exception notices of the
        /// stepper service, the sequence-point request of the metadata reader (<c>ReflectedMethod</c>) and its answer.
        /// </summary>
        public enum Message
        {
            SetOptions = CustomMessageCode.StepperOptionsChanged,
            Exception = CustomMessageCode.ExceptionNotification,
            GetMethodSequencePoints = 10,
            GetMethodSequencePointsResponse = 11
        }
    }
}
