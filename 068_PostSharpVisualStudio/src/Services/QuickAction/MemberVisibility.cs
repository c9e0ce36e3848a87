/*
 * Holds four flags selecting member access levels, with public alone on by default, and reports
 * whether any is set.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Eligibility;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public sealed class MemberVisibility
    {
        public MemberVisibility()
        {
            // Only public starts on, so IncludeAny is true for a new instance.
            this.IncludePublic = true;
        }

        public bool IncludePublic { get; set; }

        public bool IncludeInternal { get; set; }

        public bool IncludeProtected { get; set; }

        public bool IncludePrivate { get; set; }

        public bool IncludeAny
        {
            // False only when all four flags are cleared.
            get { return this.IncludePublic || this.IncludeInternal || this.IncludeProtected || this.IncludePrivate; }
        }
    }
}
