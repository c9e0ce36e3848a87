using System.Collections.Generic;
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // Constructors of the quick-action classes of 034 that no copy of them holds (the callers and the fields they
    // set are 034's; the signatures follow the calls of 034 and of the rule-based actions of 068).

    public abstract partial class CustomAttributeQuickAction
    {
        /// <summary>
        /// An action that adds the custom attribute of the given full name (<c>Namespace.NameAttribute</c>); the
        /// attribute is written by its short name (without <c>Attribute</c>), with a <c>using</c> of its namespace.
        /// </summary>
        protected CustomAttributeQuickAction( QuickActionRule rule, string caption, string attributeFullName )
            : base( rule, caption )
        {
            this.attributeFullName = attributeFullName;
            NameUtils.SplitFullTypeName( attributeFullName, out this.attributeNamespace, out this.attributeName );
            this.attributeShortName = NameUtils.TrimAttributeName( this.attributeName );
            this.AttributeArguments = new AdvisableCollection<string>();
            this.AttributeProperties = new AdvisableDictionary<string, string>();
        }
    }

    public abstract partial class CustomAttributeQuickActionRule
    {
        /// <summary>
        /// A rule whose actions add custom attributes from the given package (installed when an action runs in a
        /// project that lacks it).
        /// </summary>
        protected CustomAttributeQuickActionRule( PackageCompatibilitySet acceptableProjects, MulticastTargets acceptableTargets,
                                                  MulticastAttributes acceptableAttributes, DependencySpec package )
            : base( acceptableProjects, acceptableTargets, acceptableAttributes )
        {
            this.Package = package;

            var actions = new List<IQuickAction>();
            this.PopulateActions( actions );

            foreach ( var action in actions )
            {
                this.AddAction( action );
            }
        }

        /// <summary>
        /// The actions of the rule, for the rules of 095 that give them this way (034's rules add theirs in their
        /// constructors).
        /// </summary>
        protected virtual void PopulateActions( IList<IQuickAction> quickActions )
        {
        }
    }

    internal sealed partial class CodeRewriterQuickActionInstance
    {
        private CodeRewriterQuickActionInstance( IQuickAction quickAction, ICodeEnhancer codeEnhancer )
        {
            this.quickAction = quickAction;
            this.CodeEnhancer = codeEnhancer;
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    internal partial class OpenExistingFileTask
    {
        public OpenExistingFileTask( FileCodeModel fileCodeModel )
        {
            this.fileCodeModel = fileCodeModel;
        }
    }

    internal partial class IncludeFileTask
    {
        public IncludeFileTask( Project project, string fileName )
        {
            this.project = project;
            this.fileName = fileName;
        }
    }

    partial class CreateFileTask
    {
        public CreateFileTask( Project project, string fileName )
        {
            this.project = project;
            this.fileName = fileName;
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public partial class CustomAttributeFilter
    {
        /// <summary>A filter on attributes of the given full names, inherited and multicast ones included.</summary>
        public CustomAttributeFilter( params string[] customAttributes )
            : this( customAttributes, true, true )
        {
        }

        public CustomAttributeFilter( string[] customAttributes, bool inherited = true, bool multicast = true )
        {
            this.customAttributes = new AdvisableHashSet<string>( customAttributes );
            this.inherited = inherited;
            this.multicast = multicast;
        }
    }
}
