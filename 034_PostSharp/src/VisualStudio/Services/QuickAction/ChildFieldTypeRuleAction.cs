/*
 * Reports an error-level diagnostic for child fields or properties whose type is not an allowed
 * advisable collection, and offers a nested quick action that changes that type. The rule supplies
 * the identifier, severity, title and a message whose single placeholder is filled with the code
 * element's display name. The nested action reaches the rule's language service through its parent
 * reference. It asks the project's language adapter for a rewriter built from a
 * change-child-field-type spec, then wraps that rewriter in a quick action instance.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    internal partial class ChildFieldTypeRuleActionRule : QuickActionRule, IQuickActionDiagnostic
    {
        /// <summary>
        /// Resolved asynchronously each time the nested action creates an instance.
        /// </summary>
        private AsyncRef<ILanguageService> languageAdapterFactory;

        public string Id
            => "COM008";

        public string MessageFormat
            => "The type of {0} is invalid. Child fields or properties must use AdvisableCollection, AdvisableDictionary or AdvisableHashSet as the only collection types. Alternatively the type of the field or property can be an interface, as long as it is assigned to a AdvisableCollection, AdvisableDictionary or AdvisableHashSet at runtime.";

        public SeverityType Severity
            => SeverityType.Error;

        public string Title
            => "Invalid field type.";


        /// <summary>
        /// Assumes the context carries a code element; a null one fails here.
        /// </summary>
        public object[] GetMessageArguments( QuickActionContext context )
            => new object[] { context.CodeElement!.DisplayName };

        [Immutable]
        private partial class ChildFieldTypeRuleAction : QuickAction
        {
            [Reference]
            private readonly ChildFieldTypeRuleActionRule parent;


            public override async ValueTask<IQuickActionInstance> CreateInstanceAsync(
                QuickActionContext context,
                CancellationToken cancellationToken )
            {
                // The first await resolves the language service; the second awaits the rewriter
                // for this project and element.
                var rewriter =
                    await ( await this.parent.languageAdapterFactory.GetValueAsync( cancellationToken ) )
                    .GetLanguageAdapter( context.Project )
                    .GetRewriterAsync( new ChangeChildFieldTypeEnhancementSpec( context.CodeElement! ),
                        cancellationToken );

                return await CodeRewriterQuickActionInstance.CreateAsync( this, rewriter,
                    cancellationToken );
            }
        }
    }
}
