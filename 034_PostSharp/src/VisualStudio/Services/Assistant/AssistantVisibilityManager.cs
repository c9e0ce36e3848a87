/*
 * Stores the visibility of each assistant item as text under its Id, in a VisibilityManager named
 * "AssistantVisibility", and converts that text to and from AssistantVisibility. InitializeAsync
 * must finish before GetVisibility, SetVisibility or Clear run, since each uses the field it sets.
 * Reads fall back to Visible.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Assistant
{
    using Patterns.Model;
    using Patterns.Threading;


    [Immutable]
    internal class AssistantVisibilityManager : AsyncInitializedObject, IAssistantVisibilityManager
    {
        [Reference] private VisibilityManager visibilityManager;

        #region Overrides of AsyncInitializedObject

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            VisibilityManager key = await VisibilityManager.CreateAsync( "AssistantVisibility", cancellationToken );
            visibilityManager = key;
        }

        #endregion

        #region Private Methods

        private bool TryParse( string value, out AssistantVisibility visibility )
        {
            // Preset so that a null value counts as success and yields Visible.
            visibility = AssistantVisibility.Visible;
            return value == null || Enum.TryParse( value, out visibility );
        }

        #endregion


        #region Implementation of IAssistantVisibilityManager

        public AssistantVisibility GetVisibility( AssistantContent assistantContent )
        {
            string visibility = visibilityManager.GetVisibility( assistantContent.Id );
            if ( string.IsNullOrEmpty( visibility ) )
            {
                return AssistantVisibility.Visible;
            }

            // Unrecognized text yields Visible, not the default that a failed Enum.TryParse leaves
            // in result.
            if ( !TryParse( visibility, out AssistantVisibility result ) )
            {
                return AssistantVisibility.Visible;
            }

            return result;
        }

        public void SetVisibility( AssistantContent assistantContent, AssistantVisibility visibility )
        {
            // Stored as the enum member name, which GetVisibility parses back.
            visibilityManager.SetVisibility( assistantContent.Id, visibility.ToString() );
        }

        public void Clear()
        {
            visibilityManager.Clear();
        }

        #endregion
    }
}
