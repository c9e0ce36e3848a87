/*
 * Defines a fixed set of quick action categories, each pairing a name with a display caption.
 * Every predefined category uses the same text for both, and Domain is named and captioned
 * "Model". The constructor is protected, so further categories can come only from subclasses. Name
 * and Caption are set once in the constructor.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public class QuickActionCategory
    {

        public static readonly QuickActionCategory Architecture = new QuickActionCategory("Architecture", "Architecture");
        public static readonly QuickActionCategory Threading = new QuickActionCategory("Threading", "Threading");
        public static readonly QuickActionCategory Diagnostics = new QuickActionCategory("Diagnostics", "Diagnostics");
        public static readonly QuickActionCategory Domain = new QuickActionCategory("Model", "Model");
        public static readonly QuickActionCategory Contracts = new QuickActionCategory("Contracts", "Contracts");
        public static readonly QuickActionCategory General = new QuickActionCategory("General", "General");

        protected QuickActionCategory(string name, string caption)
        {
            Caption = caption;
            Name = name;
        }

        public string Name { get; private set; }

        public string Caption { get; private set; }
    }
}
