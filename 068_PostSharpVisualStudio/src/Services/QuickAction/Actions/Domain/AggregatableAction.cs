/*
 * Domain quick action that makes a class aggregatable by adding AggregatableAttribute. It stays
 * hidden on any class that already has a threading model or one of the model or recording
 * attributes. The applied instance is built by AggregatableClientActionInstance, like the other
 * class-level model actions.
 */
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickAction) )]
    internal sealed class AggregatableAction : ModelClassLevelQuickAction
    {
        /// <summary>
        /// Union of the eight threading model attribute names with four model and recording names,
        /// giving 12 entries with the threading models first. Union would drop any repeated name,
        /// but none of these repeat.
        /// </summary>
        public static readonly string[] AggregatableAttributes =
            ThreadingModelAction.ThreadingModelAttributes.Union( new[]
                                                                     {
                                                                         typeof(AggregatableAttribute).FullName,
                                                                         typeof(DisposableAttribute).FullName,
                                                                         typeof(RecordableAttribute).FullName,
                                                                         typeof(EditableObjectAttribute).FullName
                                                                     } )
                .ToArray();

        public AggregatableAction()
            : base( "Make aggregatable",
                    typeof(AggregatableAttribute).FullName,
                    PackageSpec.Model40Package )
        {
            Description = "Enable the class to be a part of a parent-child relationship and implement the IAggregatable interface.";

            // The negated OrFilter hides the action when the class carries any one of the 12
            // listed attributes. For example, a class already marked with FreezableAttribute is
            // not offered this action.
            this.AddFilter( new OrFilter( new CustomAttributeFilter( AggregatableAttributes ) ).Negate() );
        }

        /// <summary>
        /// Builds the same instance type as the Disposable, EditableObject and Recordable actions.
        /// </summary>
        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new AggregatableClientActionInstance( this, context );
        }
    }
}
