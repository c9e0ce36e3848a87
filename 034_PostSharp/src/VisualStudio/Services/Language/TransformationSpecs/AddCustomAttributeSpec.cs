/*
 * Describes one "add custom attribute" change in an immutable object. The change either targets a
 * single code element (first constructor) or adds an assembly attribute to a project's global
 * aspects file (second constructor, which sets ProjectName and the file path). Caption builds the
 * user-facing text from the same fields, and enhancers such as the Visual Basic one read them to
 * pick a rewrite. The aggregation, immutability and thread-awareness members hold no logic of
 * their own. Each one forwards to one of two aspect objects, hku or hkv, which every constructor
 * sets before it assigns any field.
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
        /// Used only to build Caption. Both constructors set it.
        /// </summary>
        private readonly string elementName;

        /// <summary>
        /// Marked [Reference], so the object model treats the description as something this spec
        /// refers to, not as a child it owns. The same applies to CodeElement.
        /// </summary>
        [Reference]
        public AttributeDescription AttributeDescription { get; }
        /// <summary>
        /// Set only by the project-level constructor. It stays null when the code-element
        /// constructor is used.
        /// </summary>
        public string GlobalAspectsFilePath { get; }
        /// <summary>
        /// When this is non-null, Caption uses its project wording and the Visual Basic enhancer
        /// adds an assembly-level attribute instead of an element attribute.
        /// </summary>
        public string? ProjectName { get; }
        [Reference]
        public ICodeElement? CodeElement { get; }

        public string Caption
        {
            get
            {
                // Example: with Name "Log", elementName "Foo" and ProjectName "App", the caption
                // is "Add custom attribute [Log] to Foo in project App."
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
        /// Child traversal is handled entirely by the AggregatableAttribute in hkv.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => hkv.VisitChildren(visitor, options, state);

        [DebuggerAspectGeneratedCode]
        protected virtual bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
          => hkv.VisitChildrenCore(visitor, options, state);

        /// <summary>
        /// The public parent-changed hook goes to the ImmutableAttribute in hku. The private hkx
        /// sends the same notification to hkv instead.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod((PostSharp.Aspects.Internals.Dummy.TargetMemberId)100675255)]
        protected virtual void OnParentChanged()
        {
          this.hku.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode]
        [DebuggerTargetMethod((PostSharp.Aspects.Internals.Dummy.TargetMemberId)100675253)]
        protected virtual void OnChildAttached(object child, ChildInfo childInfo)
        {
          this.hku.OnChildAttached(child, childInfo);
        }

        [DebuggerAspectGeneratedCode]
        protected virtual void OnChildDetached(object child, ChildInfo childInfo)
        {
          this.hkv.OnChildDetached(child, childInfo);
        }

        [Constraints.Internal(AttributeId = 978884381224616992L)]
        [DebuggerAspectGeneratedCode]
        protected virtual AggregatableAttribute __GetCanonicalAggregatableAttribute()
        {
          return this.hkv.__GetCanonicalAggregatableAttribute();
        }
        

        [DebuggerAspectGeneratedCode]
        protected virtual void OnAncestorChanged(AncestorChangedEventArgs args)
        {
          this.hkv.OnAncestorChanged(args);
        }

        /// <summary>
        /// Attaching to and detaching from a parent are delegated to hkv, which therefore holds
        /// this object's parent relationship.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
        {
          return ((IAttachable) this.hkv).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [DebuggerAspectGeneratedCode]
        bool IAttachable.DetachFromParent()
        {
          return ((IAttachable) this.hkv).DetachFromParent();
        }

        

        [DebuggerAspectGeneratedCode]
        void IAttachable.OnDeserialization(object caller)
        {
          ((IAttachable) this.hkv).OnDeserialization(caller);
        }

        object IAggregatable.Parent
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IAggregatable) this.hkv).Parent;
          }
        }

        /// <summary>
        /// Handlers are added to and removed from hkv's events, so subscribers are stored on that
        /// aspect object rather than on this class.
        /// </summary>
        event EventHandler IAggregatable.ParentChanged { [DebuggerAspectGeneratedCode] add { ((IAggregatable) this.hkv).ParentChanged += value; } [DebuggerAspectGeneratedCode] remove { ((IAggregatable) this.hkv).ParentChanged -= value; } }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged { [DebuggerAspectGeneratedCode] add { ((IAggregatable) this.hkv).AncestorChanged += value; } [DebuggerAspectGeneratedCode] remove { ((IAggregatable) this.hkv).AncestorChanged -= value; } }

        RelationshipKind IAggregatable.ParentRelationship
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IAggregatable) this.hkv).ParentRelationship;
          }
        }

        [DebuggerAspectGeneratedCode]
        bool IAggregatable.VisitChildren(ChildVisitor visitor, [Optional] ChildVisitorOptions options, [Optional] object state)
        {
          return ((IAggregatable) this.hkv).VisitChildren(visitor, options, state);
        }

        /// <summary>
        /// Excluded from serialization. The constructors fill it from the shared ImmutableAspect
        /// instance if it is still null.
        /// </summary>
        [NonSerialized]
        private ImmutableAttribute hku;

        [NonSerialized]
        private AggregatableAttribute hkv;

        /// <summary>
        /// Routes child-attached notifications to hkv, whereas the protected OnChildAttached sends
        /// them to hku.
        /// </summary>
        [DebuggerSourceMethod((PostSharp.Aspects.Internals.Dummy.SourceMemberId)100675239)]
        private void hkw(object child, ChildInfo childInfo)
        {
          this.hkv.OnChildAttached(child, childInfo);
        }

        /// <summary>
        /// Thread-awareness, including the concurrency controller below, comes from hku rather than
        /// hkv.
        /// </summary>
        [Constraints.Internal(AttributeId = -9126100458023337071L)]
        [DebuggerAspectGeneratedCode]
        protected virtual ThreadAwareAttribute __GetThreadAwareImpl()
        {
          return this.hku.__GetThreadAwareImpl();
        }

        [DebuggerSourceMethod((PostSharp.Aspects.Internals.Dummy.SourceMemberId)100675238)]
        private void hkx()
        {
          this.hkv.OnParentChanged();
        }
        

        [DebuggerAspectGeneratedCode]
        void IThreadAware.OnParentControllerChanged(IConcurrencyController? parentController)
        {
          ((IThreadAware) this.hku).OnParentControllerChanged(parentController);
        }

        IConcurrencyController IThreadAware.ConcurrencyController
        {
          [DebuggerAspectGeneratedCode]
          get
          {
            return ((IThreadAware) this.hku).ConcurrencyController;
          }
        }
        
        

        [DebuggerAspectGeneratedCode]
        protected virtual void InitializeAspects()
        {
          this.hky(AspectInitializationReason.Manual);
        }

        /// <summary>
        /// The copy first calls hky with the Clone reason. Each aspect then receives the original's
        /// aspect via OnCloned, hkv before hku.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual object MemberwiseClone()
        {
          AddCustomAttributeSpec a = (AddCustomAttributeSpec) base.MemberwiseClone();
          a.hky(AspectInitializationReason.Clone);
          a.hkv.OnCloned(this.hkv);
          a.hku.OnCloned(this.hku);
          return (object) a;
        }

        /// <summary>
        /// Runs once, when construction finishes, and notifies hkv before hku.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        protected virtual void OnInstanceConstructed()
        {
          this.hkv.OnInstanceConstructed();
          this.hku.OnInstanceConstructed();
        }

        /// <summary>
        /// Runs before any instance exists, so AddCustomAttributeSpecAspects is initialized before
        /// the constructors read its static aspect instances.
        /// </summary>
        [DebuggerAspectGeneratedCode]
        static AddCustomAttributeSpec()
        {
          AddCustomAttributeSpecAspects.Initialize();
        }

        

        /// <summary>
        /// Builds a spec for one code element. ProjectName and GlobalAspectsFilePath are left null,
        /// so Caption uses its shorter form.
        /// </summary>
        protected AddCustomAttributeSpec(string elementName, AttributeDescription attribute, ICodeElement codeElement, ConstructorDepth __depth)
        {
          // The null checks keep any aspect object already present, so each field is filled only
          // once.
          if (this.hkv == null)
          {
            this.hkv = AddCustomAttributeSpecAspects.AggregatableAspect;
          }
          if (this.hku == null)
          {
            this.hku = AddCustomAttributeSpecAspects.ImmutableAspect;
          }
          // hky runs with the Constructor reason before any property is assigned.
          this.hky(AspectInitializationReason.Constructor);
          this.elementName = elementName;
          this.AttributeDescription = attribute;
          this.CodeElement = codeElement;
          // Only when the depth is zero does OnInstanceConstructed run, so a derived constructor
          // that passes a non-zero depth postpones it.
          if (__depth.IsZero)
          {
            this.OnInstanceConstructed();
          }
        }

        /// <summary>
        /// Builds a project-level spec: it stores the global aspects file path and project name,
        /// and leaves CodeElement null.
        /// </summary>
        protected AddCustomAttributeSpec(string path, string elementName, AttributeDescription attribute, string projectName, ConstructorDepth __depth)
        {
          if (this.hkv == null)
          {
            this.hkv = AddCustomAttributeSpecAspects.AggregatableAspect;
          }
          if (this.hku == null)
          {
            this.hku = AddCustomAttributeSpecAspects.ImmutableAspect;
          }
          this.hky(AspectInitializationReason.Constructor);
          // Unlike the code-element constructor, this one calls the GUI-thread aspect's OnEntry
          // with null before assigning any field.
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
