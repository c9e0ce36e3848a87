/*
 * Advice weaver for member-import advice. Initialize fetches the per-module Assets through the
 * module cache. ValidateAdvice rejects advised fields that are static or not public. Each advised
 * field then gets its own ImportMemberAdviceGroup, whose Initialize picks one import
 * transformation from the field's type. For each instance-scoped aspect instance,
 * ProvideTransformations attaches that transformation to the declaring type of the aspect's
 * target. The same assets are reused by all groups of this weaver.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaves the imports of members of the target type into fields of the aspect: <c>[ImportMember]</c> and
    /// <see cref="ImportMethodAdviceInstance"/> (by name: a delegate field imports a method, an <c>Event&lt;T&gt;</c>
    /// field an event, a <c>Property&lt;…&gt;</c> field a property or field) and <see cref="ImportLocationAdviceInstance"/>
    /// (a given field or property, into a <c>Property&lt;…&gt;</c>, an <see cref="ILocationBinding"/> or a collection of
    /// them). Each advised field is one group, whose import transformation is added to the declaring type of the
    /// aspect's target.
    /// </summary>
    internal sealed class ImportMemberAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// Set in Initialize and read by every group through its parent reference, so groups must
        /// be initialized after the weaver.
        /// </summary>
        private Assets assets;

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;
            // The module cache builds Assets with the lambda when needed, so the type lookups are
            // shared across the module instead of being repeated per weaver.
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        protected override AdviceGroup CreateAdviceGroup() => new ImportMemberAdviceGroup( this );

        public override bool ValidateAdvice( AdviceInfo adviceInfo )
        {
            // The advised element is assumed to be a field definition, since the cast throws
            // otherwise. The two checks each write their own error and stop before base validation
            // runs.
            FieldDefDeclaration field = (FieldDefDeclaration) adviceInfo.TargetElement;

            // The import is bound to each aspect instance.
            if ( field.IsStatic )
            {
                AspectWeaverMessageSource.Instance.Write( field, SeverityType.Error, "LA0078", field );
                return false;
            }

            if ( field.Visibility != Visibility.Public )
            {
                AspectWeaverMessageSource.Instance.Write( field, SeverityType.Error, "LA0087", adviceInfo.AdviceName, field );
                return false;
            }

            return base.ValidateAdvice( adviceInfo );
        }

        private sealed class ImportMemberAdviceGroup : AdviceGroup
        {
            private readonly ImportMemberAdviceWeaver parent;
            /// <summary>
            /// Remains null when the field type matches no supported import. The error has then
            /// already been written, and ProvideTransformations adds nothing.
            /// </summary>
            private ImportMemberTransformation transformation;

            public ImportMemberAdviceGroup( ImportMemberAdviceWeaver parent ) : base( parent )
            {
                this.parent = parent;
            }

            protected override void Initialize()
            {
                base.Initialize();

                AdviceInfo advice = this.MasterAdvice;
                AspectWeaver aspectWeaver = this.AdviceWeaver.AspectWeaver;
                ModuleDeclaration module = aspectWeaver.Module;
                FieldDefDeclaration field = (FieldDefDeclaration) advice.TargetElement;
                // The field is referenced within the advice's generic context, so that an aspect
                // of a generic type refers to the field of its own instance.
                GenericFieldReference aspectField = new GenericFieldReference( field, advice.GenericContext );
                // The type is translated into the weaving module so that it can be compared with
                // the Assets types, which were found in that same module.
                ITypeSignature fieldType = field.FieldType.TranslateType( module );
                Assets assets = this.parent.assets;

                // Location advice names the field or property directly. Any other advice locates
                // the member by name through NamedMemberFinder.
                if ( advice.AdviceInstance is ImportLocationAdviceInstance locationAdvice )
                {
                    LocationMemberFinder finder = new LocationMemberFinder( locationAdvice.Location );

                    // The order of the checks matters: Property<…> is checked first, then a single
                    // ILocationBinding, then ICollection<ILocationBinding>. The final argument,
                    // true, marks the collection form. Any other field type is reported as LA0140.
                    if ( assets.IsProperty( fieldType ) )
                        this.transformation = new ImportPropertyTransformation( aspectWeaver, aspectField, finder, finder );
                    else if ( fieldType.IsAssignableTo( assets.LocationBindingType ) )
                        this.transformation = new ImportLocationBindingTransformation( aspectWeaver, aspectField, finder, finder, false );
                    else if ( fieldType.IsAssignableTo( assets.LocationBindingCollectionType ) )
                        this.transformation = new ImportLocationBindingTransformation( aspectWeaver, aspectField, finder, finder, true );
                    else
                    {
                        AspectWeaverMessageSource.Instance.Write( field, SeverityType.Error, "LA0140", field );
                        return;
                    }
                }
                else
                {
                    // When the advice comes from an [ImportMember] annotation, its properties are
                    // read from the constructed attribute. Otherwise the advice instance itself
                    // supplies them.
                    IImportMemberAdviseProperties properties = advice.Annotation != null
                        ? advice.Annotation.Value.ConstructRuntimeObject<ImportMemberAttribute>()
                        : (IImportMemberAdviseProperties) advice.AdviceInstance;
                    NamedMemberFinder finder = new NamedMemberFinder( properties, field );

                    // The checks run in order: delegate, Event<T>, Property<…>. For example, a
                    // field of type Action<int> is assignable to Delegate, so it imports a method.
                    // A field of type Event<EventHandler> imports an event. Anything else is
                    // reported as LA0074.
                    if ( fieldType.IsAssignableTo( assets.DelegateType ) )
                        this.transformation = new ImportMethodTransformation( aspectWeaver, aspectField, properties, finder );
                    else if ( assets.IsGenericInstanceOf( fieldType, assets.EventType ) )
                        this.transformation = new ImportEventTransformation( aspectWeaver, aspectField, properties, finder );
                    else if ( assets.IsProperty( fieldType ) )
                        this.transformation = new ImportPropertyTransformation( aspectWeaver, aspectField, properties, finder );
                    else
                    {
                        AspectWeaverMessageSource.Instance.Write( field, SeverityType.Error, "LA0074", field );
                        return;
                    }
                }

                // Reached only when a transformation was chosen, because each error branch returns
                // before this line.
                this.PrepareTransformation( this.transformation );
            }

            public override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder )
            {
                if ( this.transformation == null )
                {
                    return;
                }

                // Members are imported into each aspect instance.
                if ( !aspectWeaverInstance.IsInstanceScoped )
                {
                    AspectWeaverMessageSource.Instance.Write( aspectWeaverInstance.TargetElement, SeverityType.Error, "LA0079", aspectWeaverInstance.AspectType );
                    return;
                }

                // Members can only be imported from a declaring type.
                IType targetType = aspectWeaverInstance.TargetElement.ParentType;
                // The error arguments are the advice kind "ImportMember", the token type of the
                // target and the target itself.
                if ( targetType == null )
                {
                    AspectWeaverMessageSource.Instance.Write( aspectWeaverInstance.TargetElement, SeverityType.Error, "LA0088", "ImportMember",
                                                              aspectWeaverInstance.TargetElement.GetTokenType(), aspectWeaverInstance.TargetElement );
                    return;
                }

                // The transformation is registered on the declaring type rather than on the target
                // element, with AspectDependencyTarget.DeclaringType used for ordering.
                adder.Add( (MetadataDeclaration) targetType, this.transformation.CreateInstance( aspectWeaverInstance ), AspectDependencyTarget.DeclaringType );
            }
        }

        /// <summary>
        /// Types that decide which import an advised field becomes, found once per module.
        /// </summary>
        private sealed class Assets
        {
            public readonly ITypeSignature DelegateType;
            public readonly ITypeSignature EventType;
            public readonly ITypeSignature PropertyType1;
            public readonly ITypeSignature PropertyType2;
            public readonly ITypeSignature LocationBindingType;
            public readonly ITypeSignature LocationBindingCollectionType;

            /// <summary>
            /// Each runtime type is resolved through module.FindType. Event&lt;&gt;,
            /// Property&lt;&gt; and Property&lt;,&gt; give the generic definitions, while
            /// ICollection&lt;ILocationBinding&gt; is already a constructed type.
            /// </summary>
            public Assets( ModuleDeclaration module )
            {
                this.DelegateType = module.FindType( typeof(Delegate) );
                this.EventType = module.FindType( typeof(Event<>) );
                this.PropertyType1 = module.FindType( typeof(Property<>) );
                this.PropertyType2 = module.FindType( typeof(Property<,>) );
                this.LocationBindingType = module.FindType( typeof(ILocationBinding) );
                this.LocationBindingCollectionType = module.FindType( typeof(ICollection<ILocationBinding>) );
            }

            /// <summary>
            /// A field counts as a property import when its type is an instance of either the one-
            /// or the two-argument Property definition.
            /// </summary>
            public bool IsProperty( ITypeSignature type ) => this.IsGenericInstanceOf( type, this.PropertyType1 ) || this.IsGenericInstanceOf( type, this.PropertyType2 );

            /// <summary>
            /// Compares only the generic definition of the naked type. A non-generic type, or an
            /// instance of another definition, gives false whatever its type arguments are.
            /// </summary>
            public bool IsGenericInstanceOf( ITypeSignature type, ITypeSignature genericDefinition )
                => type.GetNakedType( TypeNakingOptions.None ) is GenericTypeInstanceTypeSignature genericInstance &&
                   genericInstance.GenericDefinition.Equals( genericDefinition );
        }
    }
}
