/*
 * Adapts a quick-action view model to the editor's ISuggestedAction interface so that it appears
 * as an ordinary light-bulb entry. The title and icon are read from the view model on each access.
 * Invoking the action forwards the call to the view model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.VisualStudio.Core;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    internal class SuggestedAction : ISuggestedAction
    {
        private readonly QuickActionInstanceViewModel action;

        public SuggestedAction( QuickActionInstanceViewModel action )
        {
            this.action = action;
        }

        #region Implementation of ISuggestedAction

        /// <summary>
        /// This property is never assigned, so it stays null and the action offers no nested action
        /// sets.
        /// </summary>
        public IEnumerable<SuggestedActionSet> ActionSets { get; }

        public string DisplayText => action.Title;

        public string IconAutomationText { get; } = null;

        public ImageSource IconSource => action.Icon;

        public string InputGestureText { get; } = null;

        public void Dispose()
        {
        }

        public object GetPreview( CancellationToken cancellationToken )
        {
            // Returning null shows no preview for this action.
            return null;
        }

        public void Invoke(CancellationToken cancellationToken)
        {
            // The cancellation token is not passed on, so the invocation cannot be cancelled
            // through it.
            action.Invoke();
        }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            // The out parameter must be assigned, but returning false reports that no telemetry id
            // exists.
            telemetryId = Guid.NewGuid();
            return false;
        }

        #endregion

    }
}
