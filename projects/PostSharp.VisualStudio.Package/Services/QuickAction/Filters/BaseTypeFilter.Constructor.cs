using PostSharp.Patterns.Collections;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    // The constructor the filter lost (no copy holds it); its caller (068's dispatched action) passes the base types'
    // full names; inherited: a type that derives from or implements one of them passes.
    public partial class BaseTypeFilter
    {
        public BaseTypeFilter( params string[] baseTypes )
        {
            this.baseTypes = new AdvisableHashSet<string>( baseTypes );
            this.inherited = true;
        }
    }
}
