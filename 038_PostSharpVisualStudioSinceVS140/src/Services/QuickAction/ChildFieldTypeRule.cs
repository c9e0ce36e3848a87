/*
 * Flags a field or property whose type breaks the child-field collection rule as an error with id
 * COM008, and offers a single fix for it. The rule is exported through MEF as an IQuickActionRule.
 * Its only Action creates an ActionInstance from the current context. That instance hands the
 * document rewrite to its IChildFieldTypeRewriter and builds its caption from the rewriter's
 * NewType. The diagnostic message gets its one argument from the display name of the flagged code
 * element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction
{
    [Export( typeof(IQuickActionRule) )]
    internal partial class ChildFieldTypeRule : QuickActionRule, IQuickActionDiagnostic
    {

        #region Overrides of QuickActionRule

        /// <summary>
        /// Each time this rule is asked, it adds exactly one action.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new Action(this));
        }


        #region Implementation of IQuickActionDiagnostic

        public string Id => "COM008";

        /// <summary>
        /// The {0} placeholder is filled from GetMessageArguments below.
        /// </summary>
        public string MessageFormat =>
            "The type of {0} is invalid. Child fields or properties must use AdvisableCollection, AdvisableDictionary or AdvisableHashSet as the only collection types. Alternatively the type of the field or property can be an interface, as long as it is assigned to a AdvisableCollection, AdvisableDictionary or AdvisableHashSet at runtime.";

        public SeverityType Severity => SeverityType.Error;

        public string Title => "Invalid field type.";

        /// <summary>
        /// Returns one argument, the display name of the element being reported, to match the
        /// single {0} placeholder.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context ) => new object[]
        {
         context.CodeElement.DisplayName
        };


        #endregion

        #endregion



        [Freezable]
        private partial class Action : PostSharp.VisualStudio.Services.QuickAction.QuickAction
        {

            #region Overrides of QuickAction

                /// <summary>
                /// The context must be a RoslynContext at run time, since any other context type
                /// makes the cast throw InvalidCastException.
                /// </summary>
                public override IQuickActionInstance CreateInstance( QuickActionContext context ) =>
                new ActionInstance(this, (RoslynContext) context);

            #endregion
        }


        [Immutable]
        private partial class ActionInstance : PsCodeAction
        {

            /// <summary>
            /// Marked [Reference] so the rewriter counts as a referenced object rather than a child
            /// of this immutable instance.
            /// </summary>
            [Reference]
            private readonly IChildFieldTypeRewriter rewriter;

            #region Overrides of CodeAction

            /// <summary>
            /// The changed document comes entirely from the rewriter's result.
            /// </summary>
            protected override Task<Document> GetChangedDocumentAsync( CancellationToken cancellationToken ) => rewriter.Rewrite();

            /// <summary>
            /// For example, a NewType of "AdvisableCollection&lt;int&gt;" gives the caption "Change
            /// type to AdvisableCollection&lt;int&gt;".
            /// </summary>
            public override string Caption => "Change type to " + rewriter.NewType;

            #endregion
        }
    }
}
