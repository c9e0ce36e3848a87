/*
 * Filter that matches code elements whose type is a reference type, using the check provided by
 * LocationTypeFilterBase.
 */
using EnvDTE;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    internal class LocationTypeReferenceTypeFilter : LocationTypeFilterBase
    {
        protected override bool Matches( CodeTypeRef locationType )
        {
            return locationType.IsReferenceType();
        }
    }
}
