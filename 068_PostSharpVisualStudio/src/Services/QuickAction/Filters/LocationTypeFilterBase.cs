/*
 * Base for filters that judge a code element by its type. It handles the context check, and
 * subclasses only decide whether a given CodeTypeRef matches.
 */
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    internal abstract class LocationTypeFilterBase : IQuickActionFilter
    {
        protected LocationTypeFilterBase() {}

        protected abstract bool Matches( CodeTypeRef locationType );

        public virtual void Initialize( ICompositionService compositionService ) {}

        public bool Matches( QuickActionContext context )
        {
            // Any context that is not a code element, such as a project or an assembly, never
            // matches.
            if ( context.Kind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            CodeElement element = context.CodeElement;
            // GetElementType gives the element's type reference, which then goes to the subclass's
            // overload that takes a CodeTypeRef.
            return Matches( element.GetElementType() );
        }
    }
}
