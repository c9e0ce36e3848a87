/*
 * Describes one request to add a custom attribute and builds the caption shown for it. The target
 * is either a single code element or, when a project name is given, a global aspects file. Each
 * constructor fills only the fields its own target needs: the element form sets CodeElement, and
 * the project form sets GlobalAspectsFilePath and ProjectName. Parent and child attachment,
 * visiting, cloning and concurrency-controller queries are forwarded to two aspect objects,
 * aggregatableAspect and immutableAspect. Both are taken from AddCustomAttributeSpecAspects, which
 * the type initializer sets up before any constructor runs.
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
using System.Runtime.InteropServices;
using PostSharp.ImplementationDetails.AspectBindings;

#pragma warning disable

namespace PostSharp.VisualStudio.Services.Language.TransformationSpecs
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;

    

    [Immutable]
    internal partial class AddCustomAttributeSpec : ICodeEnhancementSpec, IAttachable, IImmutable
    {
        /// <summary>
        /// Display name of the target, read in this class only by Caption.
        /// </summary>
        private readonly string elementName;

        /// <summary>
        /// Marked as a reference, so the aggregation model does not take ownership of the
        /// description as a child.
        /// </summary>
        [Reference]
        public AttributeDescription AttributeDescription { get; }
        /// <summary>
        /// Set only by the project-form constructor and left null when the spec targets a single
        /// code element.
        /// </summary>
        public string GlobalAspectsFilePath { get; }
        /// <summary>
        /// Null in the element form; Caption here and RewriteAsync in the Visual Basic enhancer
        /// both branch on whether it is null.
        /// </summary>
        public string? ProjectName { get; }
        /// <summary>
        /// Set only by the element-form constructor; like AttributeDescription it is a reference,
        /// not an owned child.
        /// </summary>
        [Reference]
        public ICodeElement? CodeElement { get; }

        /// <summary>
        /// With Name "Log", elementName "Foo.Bar" and ProjectName "App", it yields "Add custom
        /// attribute [Log] to Foo.Bar in project App."; when ProjectName is null the "in project"
        /// clause is dropped.
        /// </summary>
        public string Caption
        {
            get
            {
                if (this.ProjectName != null)
                {
                    return $"Add custom attribute [{this.AttributeDescription.Name}] to {this.elementName} in project {this.ProjectName}.";
                }
                else
                {
                    return $"Add custom attribute [{this.AttributeDescription.Name}] to {this.elementName}.";
                }
            }
        }

        

        /// <summary>
        /// Child visiting is forwarded unchanged to aggregatableAspect.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => aggregatableAspect.VisitChildren(visitor, options, state);

        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => aggregatableAspect.VisitChildrenCore(visitor, options, state);

        /// <summary>
        /// Parent-change and child-attach notifications go to immutableAspect, while detach,
        /// ancestor changes and attach-to-parent go to aggregatableAspect; keep this split in mind
        /// when changing the routing.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod((PostSharp.Aspects.Internals.Dummy.TargetMemberId)100675255)]
        protected virtual void OnParentChanged()
        {
          this.immutableAspect.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod((PostSharp.Aspects.Internals.Dummy.TargetMemberId)100675253)]
        protected virtual void OnChildAttached(object child, ChildInfo childInfo)
        {
          this.immutableAspect.OnChildAttached(child, childInfo);
        }

        [DebuggerAspectGeneratedCode]
        protected virtual void OnChildDetached(object child, ChildInfo childInfo)
        {
          this.aggregatableAspect.OnChildDetached(child, childInfo);
        }

        [Constraints.Internal(AttributeId = 978884381224616992L)]
        [DebuggerAspectGeneratedCode]
        protected virtual AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
          return this.aggregatableAspect.__GetCanonicalAggregatableAttribute();
        }
        

        [DebuggerAspectGeneratedCode]
        protected virtual void OnAncestorChanged(AncestorChangedEventArgs args)
        {
          this.aggregatableAspect.OnAncestorChanged(args);
        }

        /// <summary>
        /// Attach and detach through IAttachable are handled by aggregatableAspect, and the Parent
        /// and ParentRelationship members below read their values back from that same object.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
        {
          return ((IAttachable) this.aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [DebuggerAspectGeneratedCode]
        bool IAttachable.DetachFromParent()
        {
          return ((IAttachable) this.aggregatableAspect).DetachFromParent();
        }

        

        [DebuggerAspectGeneratedCode]
        void IAttachable.OnDeserialization(object caller)
        {
          ((IAttachable) this.aggregatableAspect).OnDeserialization(caller);
        }

        object IAggregatable.Parent
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IAggregatable) this.aggregatableAspect).Parent;
          }
        }

        /// <summary>
        /// Subscriptions are stored on aggregatableAspect, so handlers are raised by that object
        /// rather than by this class.
        /// </summary>
        event EventHandler IAggregatable.ParentChanged { [DebuggerAspectGeneratedCode] add { ((IAggregatable) this.aggregatableAspect).ParentChanged += value; } [DebuggerAspectGeneratedCode] remove { ((IAggregatable) this.aggregatableAspect).ParentChanged -= value; } }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged { [DebuggerAspectGeneratedCode] add { ((IAggregatable) this.aggregatableAspect).AncestorChanged += value; } [DebuggerAspectGeneratedCode] remove { ((IAggregatable) this.aggregatableAspect).AncestorChanged -= value; } }

        RelationshipKind IAggregatable.ParentRelationship
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IAggregatable) this.aggregatableAspect).ParentRelationship;
          }
        }

        [DebuggerAspectGeneratedCode]
        bool IAggregatable.VisitChildren(ChildVisitor visitor, [Optional] ChildVisitorOptions options, [Optional] object state)
        {
          return ((IAggregatable) this.aggregatableAspect).VisitChildren(visitor, options, state);
        }

        /// <summary>
        /// Excluded from serialization; each constructor assigns it from the
        /// AddCustomAttributeSpecAspects holder.
        /// </summary>
        [NonSerialized]
        private ImmutableAttribute immutableAspect;

        [NonSerialized]
        private AggregatableAttribute aggregatableAspect;

        /// <summary>
        /// Private route to aggregatableAspect.OnChildAttached, separate from the protected
        /// OnChildAttached, which targets immutableAspect.
        /// </summary>
        [DebuggerSourceMethod((PostSharp.Aspects.Internals.Dummy.SourceMemberId)100675239)]
        private void AggregatableOnChildAttached(object child, ChildInfo childInfo)
        {
          this.aggregatableAspect.OnChildAttached(child, childInfo);
        }

        [Constraints.Internal(AttributeId = -9126100458023337071L)]
        [DebuggerAspectGeneratedCode]
        protected virtual ThreadAwareAttribute __GetThreadAwareImpl()
        {
          return this.immutableAspect.__GetThreadAwareImpl();
        }

        [DebuggerSourceMethod((PostSharp.Aspects.Internals.Dummy.SourceMemberId)100675238)]
        private void AggregatableOnParentChanged()
        {
          this.aggregatableAspect.OnParentChanged();
        }
        

        /// <summary>
        /// The concurrency controller, both when it is set from a parent and when it is read, lives
        /// on immutableAspect.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        void IThreadAware.OnParentControllerChanged(IConcurrencyController? parentController)
        {
          ((IThreadAware) this.immutableAspect).OnParentControllerChanged(parentController);
        }

        IConcurrencyController IThreadAware.ConcurrencyController
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IThreadAware) this.immutableAspect).ConcurrencyController;
          }
        }
        
        

        /// <summary>
        /// Parameterless entry point that reinitializes the aspects with reason Manual.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual void InitializeAspects()
        {
          this.InitializeAspects(AspectInitializationReason.Manual);
        }

        [DebuggerAspectGeneratedCode]
        protected virtual object MemberwiseClone()
        {
          // base.MemberwiseClone copies fields shallowly, so the clone first reinitializes its
          // aspects with reason Clone, and then each aspect's OnCloned receives the source's
          // matching aspect.
          AddCustomAttributeSpec a = (AddCustomAttributeSpec) base.MemberwiseClone();
          a.InitializeAspects(AspectInitializationReason.Clone);
          a.aggregatableAspect.OnCloned(this.aggregatableAspect);
          a.immutableAspect.OnCloned(this.immutableAspect);
          return (object) a;
        }

        [DebuggerAspectGeneratedCode]
        protected virtual void OnInstanceConstructed()
        {
          this.aggregatableAspect.OnInstanceConstructed();
          this.immutableAspect.OnInstanceConstructed();
        }

        /// <summary>
        /// Runs AddCustomAttributeSpecAspects.Initialize before any constructor reads
        /// AggregatableAspect, ImmutableAspect or GuiThreadAspect from that holder.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        static AddCustomAttributeSpec()
        {
          AddCustomAttributeSpecAspects.Initialize();
        }

        

        /// <summary>
        /// Element form: targets one code element and leaves GlobalAspectsFilePath and ProjectName
        /// null.
        /// </summary>
        protected AddCustomAttributeSpec(string elementName, AttributeDescription attribute, ICodeElement codeElement, ConstructorDepth __depth)
        {
          // Assigned only while still null, so an aspect that is already present is not replaced.
          if (this.aggregatableAspect == null)
          {
            this.aggregatableAspect = AddCustomAttributeSpecAspects.AggregatableAspect;
          }
          if (this.immutableAspect == null)
          {
            this.immutableAspect = AddCustomAttributeSpecAspects.ImmutableAspect;
          }
          // The aspects are initialized before any property is assigned.
          this.InitializeAspects(AspectInitializationReason.Constructor);
          this.elementName = elementName;
          this.AttributeDescription = attribute;
          this.CodeElement = codeElement;
          // OnInstanceConstructed runs only when __depth.IsZero, and only after every field above
          // is set, so the aspects see the object with its fields filled in.
          if (__depth.IsZero)
          {
            this.OnInstanceConstructed();
          }
        }

        /// <summary>
        /// Project form: records the global aspects file path and project name and leaves
        /// CodeElement null.
        /// </summary>
        protected AddCustomAttributeSpec(string path, string elementName, AttributeDescription attribute, string projectName, ConstructorDepth __depth)
        {
          if (this.aggregatableAspect == null)
          {
            this.aggregatableAspect = AddCustomAttributeSpecAspects.AggregatableAspect;
          }
          if (this.immutableAspect == null)
          {
            this.immutableAspect = AddCustomAttributeSpecAspects.ImmutableAspect;
          }
          this.InitializeAspects(AspectInitializationReason.Constructor);
          // Unlike the element form, this constructor enters GuiThreadAspect, with a null
          // argument, before any field is assigned.
          AddCustomAttributeSpecAspects.GuiThreadAspect.OnEntry(null);
          this.elementName = elementName;
          this.GlobalAspectsFilePath = path;
          this.AttributeDescription = attribute;
          this.ProjectName = projectName;
          if (__depth.IsZero)
          {
            this.OnInstanceConstructed();
          }
        }
    }
}
