using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols.Collections;

namespace PostSharp.Sdk.WeavingSymbols
{
    /// <summary>
    /// Base of the weaving-symbol elements: each belongs to the <see cref="SymAspectModule"/> of a module, through the
    /// collections of its parents.
    /// </summary>
    public abstract class SymElement : Element
    {
        internal override Domain GetDomain() => this.Parent?.Domain;
    }

    /// <summary>
    /// The weaving symbols of a module: the aspect usages (each with the aspect instances it made, each with the join
    /// points the weaver added), the annotations and evolutions of declarations, and the counts of lines of code and
    /// enhanced types. <see cref="WriteWeavingSymbolsTask"/> writes them to the symbol file.
    /// </summary>
    public sealed class SymAspectModule : SymElement
    {
        private static readonly ConditionalWeakTable<ModuleDeclaration, SymAspectModule> instances = new ConditionalWeakTable<ModuleDeclaration, SymAspectModule>();

        private readonly Dictionary<IAnnotationInstance, SymAspectUsage> usagesByAnnotation = new Dictionary<IAnnotationInstance, SymAspectUsage>();

        private SymAspectModule( ModuleDeclaration module )
        {
            this.Module = module;
            this.AspectUsages = new SymAspectUsageCollection( this, "aspectUsages" );
            this.Annotations = new SymAnnotationCollection( this, "annotations" );
            this.Evolutions = new SymEvolutionCollection( this, "evolutions" );
        }

        /// <summary>
        /// Gets the weaving symbols of a module; when it has none, they are made if <paramref name="create"/>, else the
        /// result is <c>null</c>.
        /// </summary>
        public static SymAspectModule GetInstance( ModuleDeclaration module, bool create )
        {
            lock ( instances )
            {
                if ( !instances.TryGetValue( module, out SymAspectModule instance ) && create )
                {
                    instance = new SymAspectModule( module );
                    instances.Add( module, instance );
                }

                return instance;
            }
        }

        internal override Domain GetDomain() => this.Module.Domain;

        public ModuleDeclaration Module { get; }

        public SymAspectUsageCollection AspectUsages { get; }

        public SymAnnotationCollection Annotations { get; }

        public SymEvolutionCollection Evolutions { get; }

        public int LinesOfCodeCount { get; set; }

        public int PostSharpLinesOfCodeCount { get; set; }

        public int EnhancedTypesCount { get; set; }

        /// <summary>
        /// Adds the usage of an aspect type written somewhere else than in the code (an XML element).
        /// </summary>
        public SymAspectUsage CreateSymAspectUsage( TypeDefDeclaration aspectType, SymAspectOrigin origin )
        {
            SymAspectUsage usage = new SymAspectUsage( aspectType, null, origin );
            this.AspectUsages.Add( usage );
            return usage;
        }

        /// <summary>
        /// Adds the usage of an aspect type by a declaration (a custom attribute, an aspect provider's assembly).
        /// </summary>
        public SymAspectUsage CreateSymAspectUsage( TypeDefDeclaration aspectType, MetadataDeclaration origin )
        {
            SymAspectUsage usage = new SymAspectUsage( aspectType, origin, null );
            this.AspectUsages.Add( usage );
            return usage;
        }

        public void SetSymAspectUsage( IAnnotationInstance annotation, SymAspectUsage usage )
        {
            this.usagesByAnnotation[annotation] = usage;
        }

        /// <summary>
        /// Gets the usage that an annotation (a custom attribute, or an annotation made from XML) stands for; when it
        /// has none and <paramref name="create"/> is set, a custom attribute gets one, with its type and itself as
        /// origin. An instance of a multicast attribute on an element it selects stands for the usage of the attribute.
        /// </summary>
        public SymAspectUsage GetSymAspectUsage( IAnnotationInstance annotation, bool create )
        {
            if ( annotation is Extensibility.Tasks.MulticastAnnotationInstance multicastInstance )
                return this.GetSymAspectUsage( multicastInstance.Origin, create );

            if ( this.usagesByAnnotation.TryGetValue( annotation, out SymAspectUsage usage ) || !create )
                return usage;

            if ( !( annotation is CustomAttributeDeclaration customAttribute ) )
                return null;

            TypeDefDeclaration aspectType = customAttribute.Constructor.DeclaringType.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( aspectType == null )
                return null;

            usage = this.CreateSymAspectUsage( aspectType, customAttribute );
            this.usagesByAnnotation.Add( annotation, usage );
            return usage;
        }
    }

    /// <summary>
    /// A usage of an aspect type (a custom attribute, an XML element, an aspect provider) and the aspect instances it
    /// made.
    /// </summary>
    public sealed class SymAspectUsage : SymElement
    {
        internal SymAspectUsage( TypeDefDeclaration aspectType, MetadataDeclaration originDeclaration, SymAspectOrigin origin )
        {
            this.AspectType = aspectType;
            this.OriginDeclaration = originDeclaration;
            this.Origin = origin;
            this.Instances = new SymAspectInstanceCollection( this, "instances" );
        }

        public TypeDefDeclaration AspectType { get; }

        /// <summary>
        /// Gets the declaration that carries the usage (a custom attribute, an assembly), or <c>null</c>.
        /// </summary>
        public MetadataDeclaration OriginDeclaration { get; }

        /// <summary>
        /// Gets the place in a file that carries the usage, or <c>null</c>.
        /// </summary>
        public SymAspectOrigin Origin { get; }

        public SymAspectInstanceCollection Instances { get; }
    }

    /// <summary>
    /// An instance of an aspect on a declaration, and the join points the weaver added for it.
    /// </summary>
    public sealed class SymAspectInstance : SymElement
    {
        public SymAspectInstance( MetadataDeclaration targetElement )
        {
            this.TargetElement = targetElement;
            this.JoinPoints = new SymJoinPointCollection( this, "joinPoints" );
        }

        public MetadataDeclaration TargetElement { get; }

        /// <summary>
        /// Gets or sets whether the aspect instance was initialized by the weaver (an instance that failed is kept
        /// but not valid).
        /// </summary>
        public bool IsValid { get; set; }

        public SymJoinPointCollection JoinPoints { get; }
    }

    /// <summary>
    /// A join point: an advice of an aspect type applied to a declaration (with the semantic of the accessor it
    /// applies to), its description and the lines of code it avoids.
    /// </summary>
    public sealed class SymJoinPoint : SymElement
    {
        public SymJoinPoint( MetadataDeclaration targetElement, MethodSemantics semantic, IType aspectType )
        {
            this.TargetElement = targetElement;
            this.Semantic = semantic;
            this.AspectType = aspectType;
        }

        public MetadataDeclaration TargetElement { get; }

        public MethodSemantics Semantic { get; }

        public IType AspectType { get; }

        public string Description { get; set; }

        public int? LinesOfCodeAvoided { get; set; }
    }

    /// <summary>
    /// A declaration that evolved from another during weaving (its target), of a given kind.
    /// </summary>
    public sealed class SymEvolution : SymElement
    {
        public SymEvolution( MetadataDeclaration source, SymEvolutionKind kind )
        {
            this.Source = source;
            this.Kind = kind;
        }

        public MetadataDeclaration Source { get; }

        public SymEvolutionKind Kind { get; }

        public MetadataDeclaration Target { get; private set; }

        public void SetTarget( MetadataDeclaration target )
        {
            this.Target = target;
        }
    }

    /// <summary>
    /// An annotation of a declaration for the tools: its source (a declaration, or <c>null</c>), a value and a
    /// description.
    /// </summary>
    public sealed class SymAnnotation : SymElement
    {
        public SymAnnotation( MetadataDeclaration targetElement, MetadataDeclaration source, string value, string description )
        {
            this.TargetElement = targetElement;
            this.Source = source;
            this.Value = value;
            this.Description = description;
        }

        public MetadataDeclaration TargetElement { get; }

        public MetadataDeclaration Source { get; }

        public string Value { get; }

        public string Description { get; }
    }
}
