/*
 * Turns an AddCustomAttributeSpec into a Roslyn solution rewrite for Visual Basic and uses the
 * spec's Caption as the title. RewriteAsync either adds an assembly-level attribute to the spec's
 * global aspects file or adds the attribute to one code element. The aggregation, cloning and
 * construction hooks override the base class versions and forward to this class's own
 * aggregatableAspect and immutableAspect. The type initializer sets these up through
 * VisualBasicAddCustomAttributeEnhancerAspects.
 */
using System.Runtime;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.ImplementationDetails.AspectBindings;

#pragma warning disable

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    using System;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.Text;
    using Microsoft.CodeAnalysis.VisualBasic;
    using Microsoft.CodeAnalysis.VisualBasic.Syntax;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Language.Diagnostics;
    using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
    using System.Threading;
    using System.Threading.Tasks;

    [Immutable]
    internal partial class VisualBasicAddCustomAttributeEnhancer : RoslynCodeEnhancer<AddCustomAttributeSpec>
    {
        public override string Title => this.Specification.Caption;

        /// <summary>
        /// A non-null ProjectName marks the project form of the spec, so the attribute goes at
        /// assembly level into GlobalAspectsFilePath. Otherwise CodeElement is cast to
        /// RoslynCodeElement and the attribute is added to that element. The helper's ValueTask is
        /// returned directly, and its Solution may be null.
        /// </summary>
        public override ValueTask<Solution?> RewriteAsync(Solution solution, CancellationToken cancellationToken)
        {
            if (this.Specification.ProjectName != null)
            {
                return VisualBasicAttributeHelper.AddAssemblyAttributeAsync( solution, this.Specification.GlobalAspectsFilePath, this.Specification.AttributeDescription, cancellationToken );
            }
            else
            {
                return VisualBasicAttributeHelper.AddAttributeAsync( solution, (RoslynCodeElement) this.Specification.CodeElement, this.Specification.AttributeDescription, cancellationToken );
            }
        }
        
        

        /// <summary>
        /// Overrides the base visit so that it uses this class's own aggregatableAspect.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => aggregatableAspect.VisitChildren(visitor, options, state);

        [DebuggerAspectGeneratedCode]
        protected override bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => aggregatableAspect.VisitChildrenCore(visitor, options, state);

        /// <summary>
        /// As in the spec, parent-change and child-attach notifications go to immutableAspect.
        /// </summary>
        [DebuggerTargetMethod( (PostSharp.Aspects.Internals.Dummy.TargetMemberId) 100675221 )]
        [DebuggerAspectGeneratedCode]
        protected override void OnParentChanged()
        {
          this.immutableAspect.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        protected override void OnChildAttached(object child, ChildInfo childInfo)
        {
          this.immutableAspect.OnChildAttached(child, childInfo);
        }

        /// <summary>
        /// This class's own aspect instance, kept apart from any in the base class and excluded
        /// from serialization.
        /// </summary>
        [NonSerialized]
        private ImmutableAttribute immutableAspect;

        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        [Constraints.Internal(AttributeId = -9126100458023337071L)]
        [DebuggerAspectGeneratedCode]
        protected override ThreadAwareAttribute __GetThreadAwareImpl()
        {
          return this.immutableAspect.__GetThreadAwareImpl();
        }

        [DebuggerSourceMethod((PostSharp.Aspects.Internals.Dummy.SourceMemberId)100675218)]
        private void AggregatableOnParentChanged()
        {
          this.aggregatableAspect.OnParentChanged();
        }

        /// <summary>
        /// Base initialization runs first, then this class's aspects are initialized with reason
        /// Manual.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override void InitializeAspects()
        {
          base.InitializeAspects();
          this.InitializeAspects(AspectInitializationReason.Manual);
        }

        [DebuggerAspectGeneratedCode]
        protected override object MemberwiseClone()
        {
          // The copy from base.MemberwiseClone has this class's aspects reinitialized with reason
          // Clone. Each aspect then takes its state from the source's matching aspect.
          VisualBasicAddCustomAttributeEnhancer a = (VisualBasicAddCustomAttributeEnhancer) base.MemberwiseClone();
          a.InitializeAspects(AspectInitializationReason.Clone);
          a.aggregatableAspect.OnCloned(this.aggregatableAspect);
          a.immutableAspect.OnCloned(this.immutableAspect);
          return (object) a;
        }

        /// <summary>
        /// The base construction hook runs before this class's aspects are notified,
        /// aggregatableAspect first and immutableAspect second.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected override void OnInstanceConstructed()
        {
          base.OnInstanceConstructed();
          this.aggregatableAspect.OnInstanceConstructed();
          this.immutableAspect.OnInstanceConstructed();
        }

        /// <summary>
        /// Calls VisualBasicAddCustomAttributeEnhancerAspects.Initialize before any instance of the
        /// type exists.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        static VisualBasicAddCustomAttributeEnhancer()
        {
          VisualBasicAddCustomAttributeEnhancerAspects.Initialize();
        }
    }
}
