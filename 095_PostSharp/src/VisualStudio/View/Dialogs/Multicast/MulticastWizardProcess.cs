/*
 * Decides which multicast targeting pages a wizard shows, based on the kind of quick-action
 * context. Every page gets the same controller and MulticastOptions instance, so they all edit one
 * shared model. C# and Visual Basic project contexts get type and method pages. Namespace
 * declarations get type and method pages, plus a namespace page when the name is dotted. Type
 * declarations get only a method page.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    [Immutable]
    internal class MulticastWizardProcess : IWizardProcess
    {
        [Reference] private readonly MulticastOptions model;
        [Reference] private readonly QuickActionContext context;

        public MulticastWizardProcess( MulticastOptions model, QuickActionContext context )
        {
            this.model = model;
            this.context = context;
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            List<IWizardPart> parts = new List<IWizardPart>();

            switch ( this.context.ContextKind )
            {
                case QuickActionContextKind.CSharpProject:
                case QuickActionContextKind.VisualBasicProject:
                    parts.Add( new MulticastTypePage( controller, this.model ) );
                    parts.Add( new MulticastMethodPage( controller, this.model ) );

                    break;

                case QuickActionContextKind.Declaration:
                    // Element kinds other than namespace and type, such as members, add no page
                    // here.
                    switch ( this.context.CodeElement.Kind )
                    {
                        case CodeElementKind.Namespace:
                            // The namespace page is added only for a dotted full name: "A.B" gets
                            // it, a single-segment name like "A" does not.
                            if ( this.context.CodeElement.FullName.Contains( "." ) )
                            {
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


            // When no case matches, the result is an empty array rather than null.
            return parts.ToArray();
        }
    }
}
