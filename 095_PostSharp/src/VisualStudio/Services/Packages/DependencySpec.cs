/*
 * Describes a required assembly reference or NuGet package by name, minimum version, optional
 * public key token, optional maximum version and prerequisite specs, and exposes a fixed set of
 * PostSharp-related specs as static fields. The Matches overloads test a NuGet package, a package
 * reference, a Visual Studio project reference or another spec, comparing names case-insensitively
 * and checking only the lower version bound. Properties are set once in the constructor, and
 * WithMaxVersion builds a new instance rather than changing one. The remaining members forward
 * aggregation, attachment, thread-awareness and cloning calls to two aspect objects held in
 * non-serialized fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;


namespace PostSharp.VisualStudio.Services.Packages
{
    /// <summary>
    /// Specifies a dependency, for example on NuGet package (see <see cref="PackageSpec"/>).
    /// </summary>
    [Immutable]
    public partial class DependencySpec : IAttachable, IImmutable
    {
        /// <summary>
        /// PostSharp reference in a project.
        /// </summary>
        public static readonly DependencySpec PostSharpLibrary;

        /// <summary>
        /// The NuGet package PostSharp 3.0 in case of a clean environment (without any PostSharp related package in the project).
        /// </summary>
        public static readonly DependencySpec NewPostSharpPackage;

        /// <summary>
        /// The NuGet package PostSharp 4.0.
        /// </summary>
        public static readonly DependencySpec PostSharp4Package;

        /// <summary>
        /// The NuGet package PostSharp 3.0 in case of PostSharp 2 package present.
        /// </summary>
        public static readonly DependencySpec ExistingPostSharpPackage;

        /// <summary>
        /// Carries the same public key token as PostSharpLibrary but a minimum of 1.0, so any
        /// reference named PostSharp at version 1.0 or above with that token matches it.
        /// </summary>
        public static readonly DependencySpec PostSharpAnyVersion;

        /// <summary>
        /// Each package spec below lists its prerequisite specs in Dependencies; those specs must
        /// already be assigned in the static constructor when the array is built.
        /// </summary>
        public static readonly DependencySpec NewDiagnosticsPatternsPackage;
        public static readonly DependencySpec ExistingDiagnosticsPatternsPackage;
        public static readonly DependencySpec CommonPatternsPackage;
        public static readonly DependencySpec ModelPatternsPackage;
        public static readonly DependencySpec ThreadingPatternsPackage;
        public static readonly DependencySpec Log4NetPackage;
        public static readonly DependencySpec NLogPackage;
        public static readonly DependencySpec EnterpriseLibraryPackage;

        /// <summary>
        /// Runs once before first use of the type and fills every static spec in dependency order.
        /// </summary>
        static DependencySpec()
        {
            // Must come first: the instance constructor reads DependencySpecAggregatable and
            // DependencySpecImmutable from DependencySpecAspects, so creating a spec before this
            // call would leave those aspect fields without their bound values.
            global::PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.Initialize();
            PostSharpLibrary = new DependencySpec( "PostSharp", new Version( 3, 0 ), "b13fd38b8f9c99d7", null, false, null, true );
            NewPostSharpPackage = new DependencySpec( "PostSharp", new Version( 3, 0 ), null, null, false, null, true );
            PostSharp4Package = new DependencySpec( "PostSharp", new Version( 4, 0 ), null, null, false, null, true );
            ExistingPostSharpPackage = new DependencySpec( "PostSharp", new Version( 3, 0 ), null, null, false, null, true );
            PostSharpAnyVersion = new DependencySpec( "PostSharp", new Version( 1, 0 ), "b13fd38b8f9c99d7", null, false, null, true );
            // Static readonly fields start as null, so each dependency array is valid only because
            // the spec it names was assigned on an earlier line; moving ModelPatternsPackage above
            // CommonPatternsPackage, for example, would store a null in its Dependencies.
            NewDiagnosticsPatternsPackage = new DependencySpec( "PostSharp.Patterns.Diagnostics", new Version( 3, 0 ), null, null, false, new DependencySpec[] { NewPostSharpPackage }, true );
            ExistingDiagnosticsPatternsPackage = new DependencySpec( "PostSharp.Patterns.Diagnostics", new Version( 3, 0 ), null, null, false, new DependencySpec[] { NewPostSharpPackage }, true );
            CommonPatternsPackage = new DependencySpec( "PostSharp.Patterns.Common", new Version( 4, 0 ), null, null, false, new DependencySpec[] { PostSharp4Package }, true );
            ModelPatternsPackage = new DependencySpec( "PostSharp.Patterns.Model", new Version( 4, 0 ), null, null, false, new DependencySpec[] { PostSharp4Package, CommonPatternsPackage }, true );
            ThreadingPatternsPackage = new DependencySpec( "PostSharp.Patterns.Threading", new Version( 4, 0 ), null, null, false, new DependencySpec[] { PostSharp4Package, CommonPatternsPackage }, true );
            Log4NetPackage = new DependencySpec( "PostSharp.Patterns.Diagnostics.Log4Net", new Version( 3, 0 ), null, null, false, new DependencySpec[] { NewPostSharpPackage }, true );
            NLogPackage = new DependencySpec( "PostSharp.Patterns.Diagnostics.NLog", new Version( 3, 0 ), null, null, false, new DependencySpec[] { NewPostSharpPackage }, true );
            EnterpriseLibraryPackage = new DependencySpec( "PostSharp.Patterns.Diagnostics.EnterpriseLibrary", new Version( 3, 0 ), null, null, false, new DependencySpec[] { NewPostSharpPackage }, true );
        }

        /// <summary>
        /// Never null after construction because the constructor substitutes an empty sequence for
        /// a null argument; marked [Reference] so the aggregation aspect treats the listed specs as
        /// references rather than as children.
        /// </summary>
        [Reference]
        public IEnumerable<DependencySpec> Dependencies { get; private set; }

        /// <summary>
        /// Returns a copy of the current <see cref="DependencySpec"/> with a different maximum version number.
        /// </summary>
        public DependencySpec WithMaxVersion( Version maxVersion, bool including = false )
        {
            // The copy keeps Name, MinVersion and PublicKeyToken, takes including as
            // MaxVersionIncluded, sets RequiresPostSharpTargetsImported to true, and passes null
            // dependencies, so its Dependencies is empty.
            return new DependencySpec( this.Name, this.MinVersion, this.PublicKeyToken, maxVersion, including, null, true );
        }

        /// <summary>
        /// Compared case-insensitively with the invariant culture by every Matches overload.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Null means no token check; only the project-reference overload of Matches reads it.
        /// </summary>
        public string PublicKeyToken { get; private set; }

        [Reference]
        public Version MinVersion { get; private set; }

        [Reference]
        public Version MaxVersion { get; private set; }
        /// <summary>
        /// Returns the maximum version prefixed with a space, e.g. MaxVersion 4.0 with fieldCount 2
        /// gives " 4.0", or an empty string when there is no maximum.
        /// </summary>
        public string FormatMaxVersion( int fieldCount )
        {
            if ( this.MaxVersion != null )
            {
                // Version.ToString(int) throws ArgumentException when fieldCount exceeds the
                // components the version defines, so a 4.0 maximum accepts 0 to 2 but not 3.
                return " " + this.MaxVersion.ToString( fieldCount );
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stored from the constructor; none of the Matches overloads read it or MaxVersion.
        /// </summary>
        public bool MaxVersionIncluded { get; private set; }
        public bool RequiresPostSharpTargetsImported { get; private set; }
        /// <summary>
        /// Derived from the name, e.g. "PostSharp" becomes "PostSharp.dll".
        /// </summary>
        public string AssemblyFileName { get; private set; }

        /// <summary>
        /// Matches when the ids are equal ignoring case and the package version is at least
        /// MinVersion; the bound is inclusive, so 3.0 matches a 3.0 minimum while 2.9 does not.
        /// </summary>
        internal bool Matches( IPackage package )
        {
            if ( !string.Equals( package.Id, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            if ( MinVersion != null && package.Version.Version < this.MinVersion )
                return false;

            return true;
        }

        /// <summary>
        /// Same name and inclusive lower-bound test as the IPackage overload, applied to a package
        /// reference's id and version.
        /// </summary>
        internal bool Matches( PackageReference package )
        {
            var packageId = package.Id;
            var packageVersion = package.Version.Version;

            if ( !string.Equals( packageId, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            if ( MinVersion != null && packageVersion < this.MinVersion )
                return false;

            return true;
        }

        /// <summary>
        /// Adds a public key token check, made only when this spec has a token, before the version
        /// test.
        /// </summary>
        internal bool Matches( VSLangProj.Reference reference )
        {
            if ( !string.Equals( reference.Name, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            if ( this.PublicKeyToken != null && !string.Equals( this.PublicKeyToken, reference.PublicKeyToken, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            var version = new Version( reference.MajorVersion, reference.MinorVersion, reference.BuildNumber, reference.RevisionNumber );
            if ( this.MinVersion != null && version < this.MinVersion )
                return false;

            return true;
        }

        /// <summary>
        /// Produces e.g. "PostSharp, MinVersion=3.0" for NewPostSharpPackage; MaxVersion and
        /// Dependencies are not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append( this.Name );
            if ( this.PublicKeyToken != null )
            {
                s.AppendFormat( ", PublicKeyToken={0}", this.PublicKeyToken );
            }

            if ( this.MinVersion != null )
            {
                s.AppendFormat( ", MinVersion={0}", this.MinVersion );
            }

            return s.ToString();
        }

        /// <summary>
        /// Fails only on a name mismatch or when both minimums are set and the other spec's is
        /// lower: PostSharp4Package.Matches(NewPostSharpPackage) is false because 3.0 &lt; 4.0, the
        /// reverse call is true, and a null minimum on either side passes.
        /// </summary>
        internal bool Matches( DependencySpec referenceSpec )
        {
            if ( !string.Equals( referenceSpec.Name, this.Name, StringComparison.InvariantCultureIgnoreCase ) )
                return false;

            if ( this.MinVersion != null &&
                 referenceSpec.MinVersion != null &&
                 referenceSpec.MinVersion < this.MinVersion )
                return false;

            return true;
        }

        /// <summary>
        /// Forwards to the object-model aspect, which performs the child visit.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual bool VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state ) => this.aspectObjectModel.VisitChildren( visitor, options, state );

        /// <summary>
        /// Assigns every property from its arguments; OnInstanceConstructed runs at the end only
        /// when __depth reports zero.
        /// </summary>
        protected DependencySpec( string name, Version minVersion, [Optional] string publicKeyToken, [Optional] Version maxVersion, [Optional] bool maxVersionIncluded, [Optional] IEnumerable<DependencySpec> dependencies, [Optional] bool requiresPostSharpTargetsImported, global::PostSharp.Aspects.ConstructorDepth __depth )
        {
            // Each aspect field is assigned only while still null, so a value already present is
            // kept.
            if ( this.aspectObjectModel == null )
                this.aspectObjectModel = global::PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.DependencySpecAggregatable;
            if ( this.aspectImmutable == null )
                this.aspectImmutable = global::PostSharp.ImplementationDetails.AspectBindings.DependencySpecAspects.DependencySpecImmutable;
            // Aspects are initialized with the Constructor reason before any property is assigned.
            this.InitializeAspects( global::PostSharp.Aspects.Advices.AspectInitializationReason.Constructor );
            this.Name = name;
            this.AssemblyFileName = name + ".dll";
            this.MinVersion = minVersion;
            this.PublicKeyToken = publicKeyToken;
            this.MaxVersion = maxVersion;
            this.MaxVersionIncluded = maxVersionIncluded;
            this.RequiresPostSharpTargetsImported = requiresPostSharpTargetsImported;
            // A null argument becomes an empty sequence so callers can enumerate Dependencies
            // without a null check.
            this.Dependencies = ( dependencies ?? Enumerable.Empty<DependencySpec>() );
            if ( __depth.IsZero ) this.OnInstanceConstructed();
        }

        /// <summary>
        /// The private hook goes to the object-model aspect, while the protected virtual
        /// OnChildAttached below goes to the immutable aspect.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethod( 100673626 )]
        private void __PostSharp_Internal_OnChildAttached( object child, ChildInfo childInfo ) => this.aspectObjectModel.OnChildAttached( child, childInfo );

        [global::PostSharp.Aspects.Internals.DebuggerTargetMethod( 100673641 )]
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnChildAttached( object child, ChildInfo childInfo ) => this.aspectImmutable.OnChildAttached( child, childInfo );

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnChildDetached( object child, ChildInfo childInfo ) => this.aspectObjectModel.OnChildDetached( child, childInfo );

        /// <summary>
        /// As with child attachment, the private parent-changed hook uses the object-model aspect
        /// and the protected virtual one uses the immutable aspect.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerSourceMethod( 100673629 )]
        private void __PostSharp_Internal_OnParentChanged() => this.aspectObjectModel.OnParentChanged();

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnAncestorChanged( AncestorChangedEventArgs args ) => this.aspectObjectModel.OnAncestorChanged( args );

        [global::PostSharp.Aspects.Internals.DebuggerTargetMethod( 100673643 )]
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnParentChanged() => this.aspectImmutable.OnParentChanged();

        /// <summary>
        /// Returns the thread-awareness implementation held by the immutable aspect.
        /// </summary>
        [global::PostSharp.Constraints.Internal( AttributeId = -9126100457366996687L )]
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual ThreadAwareAttribute __GetThreadAwareImpl() => this.aspectImmutable.__GetThreadAwareImpl();

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual bool VisitChildrenCore( ChildVisitor visitor, ChildVisitorOptions options, object state ) => this.aspectObjectModel.VisitChildrenCore( visitor, options, state );

        /// <summary>
        /// Attaching to and detaching from a parent, and post-deserialization handling, are handled
        /// by the object-model aspect through its IAttachable implementation.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState ) => ( (IAttachable) this.aspectObjectModel ).AttachToParent( relationshipInfo, attacher, attacherState );

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool IAttachable.DetachFromParent() => ( (IAttachable) this.aspectObjectModel ).DetachFromParent();

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        void IAttachable.OnDeserialization( object caller ) => ( (IAttachable) this.aspectObjectModel ).OnDeserialization( caller );

        /// <summary>
        /// Non-serialized, so it is not restored with the object's serialized data;
        /// OnDeserialization is forwarded through it.
        /// </summary>
        [global::System.NonSerialized()]
        private AggregatableAttribute aspectObjectModel;

        /// <summary>
        /// Parent, relationship kind and both parent events are read from or subscribed on the
        /// object-model aspect, so handlers live on that object rather than on this one.
        /// </summary>
        object IAggregatable.Parent
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ( (IAggregatable) this.aspectObjectModel ).Parent;
            }
        }

        event EventHandler IAggregatable.ParentChanged
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            add
            {
                ( (IAggregatable) this.aspectObjectModel ).ParentChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            remove
            {
                ( (IAggregatable) this.aspectObjectModel ).ParentChanged -= value;
            }
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            add
            {
                ( (IAggregatable) this.aspectObjectModel ).AncestorChanged += value;
            }
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            remove
            {
                ( (IAggregatable) this.aspectObjectModel ).AncestorChanged -= value;
            }
        }

        RelationshipKind IAggregatable.ParentRelationship
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ( (IAggregatable) this.aspectObjectModel ).ParentRelationship;
            }
        }

        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        bool IAggregatable.VisitChildren( ChildVisitor visitor, [global::System.Runtime.InteropServices.OptionalAttribute] ChildVisitorOptions options, [global::System.Runtime.InteropServices.OptionalAttribute] object state ) => ( (IAggregatable) this.aspectObjectModel ).VisitChildren( visitor, options, state );

        /// <summary>
        /// Also non-serialized; supplies the IThreadAware members and the protected OnChildAttached
        /// and OnParentChanged hooks.
        /// </summary>
        [global::System.NonSerialized()]
        private ImmutableAttribute aspectImmutable;

        /// <summary>
        /// Concurrency-controller changes and the current controller go through the immutable
        /// aspect.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => ( (IThreadAware) this.aspectImmutable ).OnParentControllerChanged( parentController );

        IConcurrencyController IThreadAware.ConcurrencyController
        {
            [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
            get
            {
                return ( (IThreadAware) this.aspectImmutable ).ConcurrencyController;
            }
        }

        /// <summary>
        /// The parameterless overload initializes aspects with the Manual reason rather than
        /// Constructor or Clone.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void InitializeAspects() => this.InitializeAspects( global::PostSharp.Aspects.Advices.AspectInitializationReason.Manual );

        /// <summary>
        /// The shallow copy first shares the original's aspect fields; InitializeAspects with the
        /// Clone reason then runs, and OnCloned is called on whatever aspects the clone then holds,
        /// passing the original's aspect instances.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual object MemberwiseClone()
        {
            DependencySpec clone = (DependencySpec) base.MemberwiseClone();
            clone.InitializeAspects( global::PostSharp.Aspects.Advices.AspectInitializationReason.Clone );
            clone.aspectObjectModel.OnCloned( this.aspectObjectModel );
            clone.aspectImmutable.OnCloned( this.aspectImmutable );
            return clone;
        }

        /// <summary>
        /// The object-model aspect is notified before the immutable aspect.
        /// </summary>
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCode()]
        protected virtual void OnInstanceConstructed()
        {
            this.aspectObjectModel.OnInstanceConstructed();
            this.aspectImmutable.OnInstanceConstructed();
        }
    }
}
