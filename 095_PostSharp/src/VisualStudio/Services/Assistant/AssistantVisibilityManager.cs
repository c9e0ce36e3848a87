/*
 * Keeps a visibility setting for each piece of assistant content, stored as text through a
 * VisibilityManager built from the options service and keyed by the content's Id. Writes store the
 * enum name, and reads parse it back, answering Visible whenever nothing is stored or the text
 * does not parse.
 */
using System;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Services.Assistant
{
    [Export(typeof(IAssistantVisibilityManager))]
    [Immutable(Mode = ImmutableInitializationMode.Automatic)]
    internal class AssistantVisibilityManager : IAssistantVisibilityManager
    {
        [Reference]
        private readonly VisibilityManager visibilityManager;

        [ImportingConstructor]
        protected AssistantVisibilityManager( IOptionsService optionService ) 
        {
            this.visibilityManager = new VisibilityManager( optionService, "AssistantVisibility" );
        }

        private bool TryParse( string value, out AssistantVisibility visibility )
        {
            // A null value short-circuits before Enum.TryParse, returns true and keeps this
            // Visible default.
            visibility = AssistantVisibility.Visible;

            if ( value == null || Enum.TryParse<AssistantVisibility>( value, out visibility ) )
                return true;

            return false;
        }

        public AssistantVisibility GetVisibility( AssistantContent assistantContent )
        {
            var str = this.visibilityManager.GetVisibility( assistantContent.Id );

            if ( string.IsNullOrEmpty( str ) )
                return AssistantVisibility.Visible;

            AssistantVisibility visibility;
            // Stored text that names no AssistantVisibility member, such as "Hiddn", falls back to
            // Visible instead of throwing.
            if ( ! this.TryParse( str, out visibility ) )
                return AssistantVisibility.Visible;

            return visibility;
        }

        public void SetVisibility( AssistantContent assistantContent, AssistantVisibility visibility )
        {
            // ToString writes the member name, which is the form TryParse reads back in
            // GetVisibility.
            this.visibilityManager.SetVisibility( assistantContent.Id, visibility.ToString() );
        }

        public void Clear()
        {
            this.visibilityManager.Clear();
        }
    }
}
