/*
 * Builds the list of wizard pages for the multicast dialog from where the quick action was
 * invoked, giving every page the same controller and options object. Solution and project contexts
 * get the type page, then the method page. A namespace declaration gets those two pages, preceded
 * by a namespace page when its full name contains a dot. A type declaration gets only the method
 * page, and any other context yields an empty list.
 */
using PostSharp.Settings.Wizard;

using System.Collections.Generic;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    [Immutable]
    class MulticastWizardProcess : IWizardProcess
    {
        [Reference]
        readonly MulticastOptions model;
        [Reference]
        readonly QuickActionContext context;

        public MulticastWizardProcess( MulticastOptions model, QuickActionContext context )
        {
            this.model = model;
            this.context = context;
        }

        public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
        {
            var parts = new List<IWizardPart>();
            switch (this.context.ContextKind)
            {
                case QuickActionContextKind.Solution:
                case QuickActionContextKind.Project:
                    parts.Add( new MulticastTypePage( controller, this.model ) );
                    parts.Add( new MulticastMethodPage( controller, this.model ) );
                    break;

                case QuickActionContextKind.Declaration:
                    switch ( this.context.CodeElement.Kind )
                    {
                        case CodeElementKind.Namespace:
                            // Example: a namespace named Foo.Bar gets three pages, while a
                            // single-segment namespace such as Foo gets only the type and method
                            // pages.
                            if ( this.context.CodeElement.FullName.Contains( "." ) )
                            {
                                // Only add extra namespace page if the name contains a dot.
                                parts.Add( new MulticastNamespacePage( controller, this.model ) );
                            }

                            parts.Add( new MulticastTypePage( controller, this.model ) );
                            parts.Add( new MulticastMethodPage( controller, this.model ) );
                            break;
                        case CodeElementKind.Type:
                            parts.Add( new MulticastMethodPage( controller, this.model ) );
                            break;
                    }
                    break;
            }

            // The pages are built synchronously, so the result is returned as an already completed
            // task.
            return Task.FromResult( parts.ToArray() );
        }
    }
}
