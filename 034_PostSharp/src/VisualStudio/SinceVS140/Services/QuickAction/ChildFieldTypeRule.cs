/*
 * Reports an error diagnostic when a child field or property has a collection type other than
 * AdvisableCollection, AdvisableDictionary or AdvisableHashSet, and offers a quick action to
 * change that type. The rule supplies its diagnostic metadata through IQuickActionDiagnostic, and
 * PopulateActions registers one Action. That Action builds an ActionInstance from a RoslynContext
 * each time it is invoked, and the instance's rewriter both produces the changed document and
 * supplies the new type name for the caption.
 */
#nullable disable
using Microsoft.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.AppModel.ExtendedCodeElementKind;
using PostSharp.VisualStudio.Services.Properties;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction
{
    [Export( typeof( IQuickActionRule ) )]
    internal class ChildFieldTypeRule : QuickActionRule, IQuickActionDiagnostic
    {
        public string Id
        {
            get { return "COM008"; }
        }

        public string MessageFormat
        {
            get { return @"The type of {0} is invalid. Child fields or properties must use AdvisableCollection, AdvisableDictionary or AdvisableHashSet as the only collection types. Alternatively the type of the field or property can be an interface, as long as it is assigned to a AdvisableCollection, AdvisableDictionary or AdvisableHashSet at runtime."; }
        }

        public SeverityType Severity
        {
            get { return SeverityType.Error; }
        }

        public string Title
        {
            get { return "Invalid field type."; }
        }

        public object[] GetMessageArguments( QuickActionContext context )
        {
            // The one argument fills the {0} placeholder of MessageFormat with the element's
            // display name.
            return new object[] { context.CodeElement.DisplayName };
        }

        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new Action( this ) );
        }

        // Quick action that handles updating field type.
        [Freezable]
        private class Action : PostSharp.VisualStudio.Services.QuickAction.QuickAction
        {
            public override IQuickActionInstance CreateInstance( QuickActionContext context )
            {
                // The cast assumes the context is a RoslynContext; any other context type throws
                // InvalidCastException.
                return new ActionInstance( this, (RoslynContext) context );
            }
        }

        // Immutable instance of quick action.
        [Immutable]
        private class ActionInstance : PsCodeAction
        {
            [Reference]
            private readonly IChildFieldTypeRewriter rewriter;

            protected override Task<Document> GetChangedDocumentAsync( CancellationToken cancellationToken )
            {
                // The rewriter returns the whole changed document, and the cancellation token is
                // not passed on to it.
                return rewriter.Rewrite();
            }

            public override string Caption
            {
                // Overriding Caption also changes the Title that Roslyn shows, since PsCodeAction
                // derives Title from Caption.
                get { return "Change type to " + rewriter.NewType; }
            }
        }
    }
}
