/*
 * Receives Visual Studio infobar events for the feedback prompt and turns each user response into
 * calls on the shared RequestFeedbackInfobarService, which holds the disable and scheduling state.
 * Cookie must be set to the value returned when this handler is advised, because OnClosed uses it
 * to unadvise.
 */
namespace PostSharp.VisualStudio.Services
{
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;

    /// <summary>
    /// Events for handling the various interactions with the infobar.
    /// </summary>
    [ThreadAffine]
    public class FeedbackInfoBarEvents : IVsInfoBarUIEvents
    {
        readonly RequestFeedbackInfobarService requestFeedbackInfobarService;

        public FeedbackInfoBarEvents( RequestFeedbackInfobarService requestFeedbackInfobarService )
        {
            this.requestFeedbackInfobarService = requestFeedbackInfobarService;
        }

        public void OnClosed( IVsInfoBarUIElement infoBarUiElement )
        {
            // Unadvising first stops further events reaching this handler; then, however the bar
            // was dismissed, the next prompt is requested in 24 hours unless disabled.
            infoBarUiElement.Unadvise( this.Cookie );
            this.requestFeedbackInfobarService.RequestNewInfoBarIn24HoursUnlessDisabled();
        }

        public void OnActionItemClicked( IVsInfoBarUIElement infoBarUiElement, IVsInfoBarActionItem actionItem )
        {
            // ActionContext holds an InfoBarActionKind; a value matching no case makes no service
            // call, yet the bar is still closed below.
            switch ((InfoBarActionKind) actionItem.ActionContext)
            {
                case InfoBarActionKind.Yes:
                    this.requestFeedbackInfobarService.DisableInfoBar();
                    break;
                case InfoBarActionKind.No:
                    this.requestFeedbackInfobarService.DisableInfoBar();
                    this.requestFeedbackInfobarService.OpenWebPage();
                    break;
                case InfoBarActionKind.NeverAsk:
                    this.requestFeedbackInfobarService.DisableInfoBar();
                    break;
                case InfoBarActionKind.DebugReset:
                    // Only resets the timer, leaving the prompt enabled.
                    this.requestFeedbackInfobarService.ResetTimer();
                    break;
            }

            infoBarUiElement.Close();
        }

        public uint Cookie { get; set; }
    }
}
