/*
 * Holds four visibility filter flags, with public on by default, and derives whether any of them
 * is selected.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public sealed class MemberVisibility
    {
        public bool IncludePublic { get; set; } = true;

        public bool IncludeInternal { get; set; }

        public bool IncludeProtected { get; set; }

        public bool IncludePrivate { get; set; }

        /// <summary>
        /// False only when all four flags are cleared, such as after turning off the default public
        /// flag.
        /// </summary>
        public bool IncludeAny => this.IncludePublic || this.IncludeInternal || this.IncludeProtected || this.IncludePrivate;
    }
}
