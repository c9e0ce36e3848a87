using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    /// <summary>
    /// The choices of the logging dialog: the logging profile and, when the attribute goes to a type or above, the
    /// multicast options. 034 holds no copy; 095's (in a file with older copies of 034's instance and profile model)
    /// and 068's give these members, which the instance and the dialog read and write.
    /// </summary>
    [ReaderWriterSynchronized]
    public class LogActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        [Child]
        public MulticastOptions MulticastOptions { get; set; }

        [Reference]
        public LogProfileModel SelectedProfile { get; set; }
    }
}
