/*
 * Defines a quick-action filter that matches on custom attributes of the declaring type. Both
 * constructors pass their arguments unchanged to CustomAttributeFilter, and the Kind value is the
 * only behaviour this class adds.
 */
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public class DeclaringTypeCustomAttributeFilter : CustomAttributeFilter
    {
        public DeclaringTypeCustomAttributeFilter(params string[] customAttributes) : base(customAttributes)
        {
            
        }

        public DeclaringTypeCustomAttributeFilter(string[] customAttributes, bool inherited = true, bool multicast = true) : base (customAttributes, inherited, multicast)
        {
            
        }

        public override QuickActionFilterKind Kind
        {
            get
            {
                return QuickActionFilterKind.DeclaringTypeCustomAttribute;
            }
        }
    }
}
