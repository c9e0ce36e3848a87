/*
 * Stores the two settings that gate the feedback infobar: whether it is turned off for good and
 * the next time it may show, accessed under the class's Synchronized threading model.
 */
namespace PostSharp.VisualStudio.Services
{
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.VisualStudio.Services.Locator;

    [Synchronized]
    internal class InfoBarOptions : Options, IInfoBarOptions, IAsyncInitializedService
    {
        bool neverShowAgain;
        long nextShowTime;

        public bool NeverShowAgain
        {
            get => this.neverShowAgain;
            set => this.neverShowAgain = value;
        }

        public long NextShowTime
        {
            get => this.nextShowTime;
            set => this.nextShowTime = value;
        }
    }
}
