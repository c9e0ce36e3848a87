    using System;
    using System.Collections.Generic;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Utils;

    namespace PostSharp.VisualStudio.Services.QuickAction.Filters
    {
        /// <summary>
        /// Base type filter for quick actions.
        /// </summary>
        [Immutable]
        [HasInherited]
        public class BaseTypeFilter : CachableQuickActionFilter
        {
            [Child] private readonly AdvisableHashSet<string> baseTypes;
            private readonly bool inherited;

            /// <inheritdoc />
            public override QuickActionFilterKind Kind => QuickActionFilterKind.BaseType;

            /// <summary>
            /// Gets the base types. This can be both a simple name or a fully name qualified.
            /// </summary>
            public ISet<string> BaseTypes { get { return this.baseTypes; } }

            /// <summary>
            /// Gets a value of the filter if the base classes should be traversed.
            /// </summary>
            public bool Inherited => this.inherited;

            /// <inheritdoc />
            public override bool Equals(IQuickActionFilter other)
            {
                if (!base.Equals(other))
                {
                    return false;
                }

                var otherStr = other as BaseTypeFilter;

                return otherStr != null && this.Inherited == otherStr.Inherited && this.BaseTypes.SetEquals(otherStr.BaseTypes);
            }

            /// <inheritdoc />
            protected override int CalculateHashCode()
            {
                int code = 17;

                code = code * 23 + base.CalculateHashCode();
                code = code * 23 + this.Inherited.GetHashCode();

                foreach (string s in this.BaseTypes)
                {
                    code += s.GetHashCode();
                }

                return code;
            }
        }
    }
