    using System.Collections.Generic;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Utils;

    namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// Quick action filter for matching custom attributes.
    /// </summary>
    [Immutable]
    [HasInherited]
    public class CustomAttributeFilter : CachableQuickActionFilter
    {
        [Child] private readonly AdvisableHashSet<string> customAttributes;
        private readonly bool inherited;
        private readonly bool multicast;

        /// <summary>
        /// Gets a value indicating whether the filter uses aspect references.
        /// </summary>
        public bool UseAspectReferences { get; private set; }

        /// <summary>
        /// Gets the custom attributes. This can be both a simple name or a fully name qualified.
        /// </summary>
        public ISet<string> CustomAttributes { get { return this.customAttributes; } }

        /// <summary>
        /// Gets a value of the filter if the base classes should be traversed.
        /// </summary>
        public bool Inherited => this.inherited;

        /// <inheritdoc />
        public override QuickActionFilterKind Kind => QuickActionFilterKind.CustomAttribute;

        /// <summary>
        /// Gets the multicast flag of the filter.
        /// </summary>
        public bool Multicast => this.multicast;

        internal static string GetTrimmedAttributeName(string attributeName)
        {
            string shortName;
            string namespaceName;
            NameUtils.SplitFullTypeName(attributeName, out namespaceName, out shortName);
            shortName = NameUtils.TrimAttributeName(shortName);
            return shortName;
        }

        /// <inheritdoc />
        public override bool Equals(IQuickActionFilter other)
        {
            if (!base.Equals(other))
            {
                return false;
            }

            var otherStr = other as CustomAttributeFilter;

            return
                otherStr != null && this.Inherited == otherStr.Inherited && this.Multicast == otherStr.Multicast &&
                this.UseAspectReferences == otherStr.UseAspectReferences &&
                this.CustomAttributes.SetEquals(otherStr.CustomAttributes);
        }

        /// <inheritdoc />
        protected override int CalculateHashCode()
        {
            int code = 17;

            code = code * 23 + base.CalculateHashCode();
            code = code * 23 + this.Inherited.GetHashCode();
            code = code * 23 + this.Multicast.GetHashCode();
            code = code * 23 + this.UseAspectReferences.GetHashCode();

            foreach (string s in this.CustomAttributes)
            {
                code += s.GetHashCode();
            }

            return code;
        }
    }
}
