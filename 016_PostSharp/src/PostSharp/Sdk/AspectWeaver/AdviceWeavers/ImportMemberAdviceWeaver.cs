/*
 * Weaves import-member advice by sorting each advised field of an aspect by its type into a
 * method, event or property import transformation, then attaching an instance of each one to the
 * declaring type of every target element. The weaver's Initialize resolves the Delegate, Event<>,
 * Property<> and Property<,> signatures through the module cache and reports an error for aspects
 * that are not instance-scoped. ValidateAdvice rejects static and non-public fields. The group's
 * Initialize builds and prepares the transformation list, and ProvideTransformations reads that
 * list for each aspect instance, so the group must be initialized first.
 */
#region using
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal sealed class ImportMemberAdviceWeaver : AdviceWeaver
    {
        #region Fields

        /// <summary>
        /// Type signatures the nested group compares field types against; assigned in Initialize
        /// and read only by ImportMemberAspectExtensionGroup.
        /// </summary>
        private Assets assets;

        #endregion

        #region Initialization

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;

            // Obtained through the module cache with a factory instead of being constructed
            // directly, so the four FindType lookups in Assets need not be repeated for every
            // weaver of the same module.
            this.assets = module.Cache.GetItem(() => new Assets( module ));

            // Import advice only makes sense on an aspect that is instance-scoped; otherwise error
            // LA0079 is written against the aspect type, but initialization still completes.
            if ( !this.AspectWeaver.IsInstanceScoped )
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0079", this.AspectWeaver.AspectType );


        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new ImportMemberAspectExtensionGroup( this );
        }

         #region ImportMemberAspectExtensionGroup

        /// <summary>
        /// Groups the import advice of one aspect and turns each advised field into a prepared
        /// ImportMemberTransformation, which is reused for every aspect instance.
        /// </summary>
        private class ImportMemberAspectExtensionGroup : AdviceGroup
        {
            // List of all methods that this advices transforms.
            private List<ImportMemberTransformation> transformations;

            /// <summary>
            /// Kept so that the group can reach the weaver's private Assets when it classifies
            /// field types.
            /// </summary>
            private readonly ImportMemberAdviceWeaver parent;

            public ImportMemberAspectExtensionGroup(ImportMemberAdviceWeaver parent)
                : base( parent )
            {
                this.parent = parent;

            }

            protected override void Initialize()
            {
                base.Initialize();

                // Sized for one transformation per annotation, although an unsupported field type
                // ends the loop before all annotations are processed.
                transformations = new List<ImportMemberTransformation>( this.Annotations.Count );
                ModuleDeclaration module = this.AdviceWeaver.AspectWeaver.Module;

                foreach ( IAnnotationInstance adviseAnnotation in this.Annotations )
                {
                    // Import advice targets fields, and ValidateAdvice makes the same cast.
                    FieldDefDeclaration adviseField = (FieldDefDeclaration)adviseAnnotation.TargetElement;
                    
                    // Translated into the weaver's module so that IsAssignableTo and Equals
                    // compare against the Assets signatures, which were resolved in that same
                    // module.
                    ITypeSignature fieldType = adviseField.FieldType.TranslateType( module );

                    ImportMemberAttribute attribute = CustomAttributeHelper.ConstructRuntimeObject<ImportMemberAttribute>( adviseAnnotation.Value );
                    // Only ImportMemberOrder.AfterIntroductions maps to After, and every other
                    // order maps to Before. The chain below then checks delegate-assignable types
                    // first, then generic instances of Event<>, then generic instances of
                    // Property<> or Property<,>. For example, a field typed Event<EventHandler>
                    // has Event<> as its generic definition and becomes an
                    // ImportEventTransformation.
                    AspectDependencyPosition position = (AspectDependencyPosition) ( attribute.Order == ImportMemberOrder.AfterIntroductions ? AspectDependencyPosition.After : AspectDependencyPosition.Before );

                    // Add the the list of public transformations.
                    if ( fieldType.IsAssignableTo( parent.assets.DelegateType ) )
                        transformations.Add( new ImportMethodTransformation( this.AdviceWeaver.AspectWeaver, adviseField, attribute, position ) );
                    else if ( fieldType.IsGenericInstance 
                        && ( ((GenericTypeInstanceTypeSignature) fieldType.GetNakedType( TypeNakingOptions.None )).GenericDefinition.Equals( parent.assets.EventType ) ) )
                        transformations.Add( new ImportEventTransformation( this.AdviceWeaver.AspectWeaver, adviseField, attribute, position ) );
                    else if ( fieldType.IsGenericInstance 
                        && ( ((GenericTypeInstanceTypeSignature) fieldType.GetNakedType( TypeNakingOptions.None )).GenericDefinition.Equals( parent.assets.PropertyType1 )
                        ||  ((GenericTypeInstanceTypeSignature) fieldType.GetNakedType( TypeNakingOptions.None )).GenericDefinition.Equals( parent.assets.PropertyType2 ) ) )
                        transformations.Add( new ImportPropertyTransformation( this.AdviceWeaver.AspectWeaver, adviseField, attribute, position ) );
                    else
                    {
                        // Any other field type is an error. The immediate return skips the
                        // remaining annotations and also skips PrepareTransformation for the
                        // transformations that were already collected.
                        AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0074", adviseField );
                        return;
                    }

                }

                // Perform transformation-specific initialization.
                foreach ( ImportMemberTransformation transformation in this.transformations )
                    this.PrepareTransformation( transformation );
            }

            /// <summary>
            /// Notifies the <see cref="AdviceGroup"/> that it should make its transformation instances available
            /// to the <see cref="AspectWeaver"/>.
            /// </summary>
            /// <param name="aspectWeaverInstance">The <see cref="AspectWeaverInstance"/> for which
            /// transformation instances should be provided.</param>
            /// <param name="adder">A <see cref="AspectWeaverTransformationAdder"/> that should be used
            /// to declare transformation instances.</param>
            public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
            {
                // Imports are attached to the declaring type, so a target element without a parent
                // type gets error LA0088 and no transformation instances.
                IType targetType = aspectWeaverInstance.TargetElement.ParentType;
                if ( targetType == null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0088", "ImportMember", aspectWeaverInstance.TargetElement.GetTokenType(), aspectWeaverInstance.TargetElement );
                    return;
                }

                // Enumerate transformations.
                foreach ( ImportMemberTransformation publicTransformation in this.transformations )
                {
                    // Create a transformation instance.
                    AspectWeaverTransformationInstance instance = publicTransformation.CreateInstance( aspectWeaverInstance );

                    // Add the transformation instance.
                    adder.Add( (MetadataDeclaration) targetType, instance, AspectDependencyTarget.DeclaringType );
                }
            }
        }

        #endregion

        #region Assets

        /// <summary>
        /// Holds the runtime types that decide the kind of import, each resolved as a signature in
        /// one module.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature DelegateType;
            public readonly ITypeSignature EventType;
            public readonly ITypeSignature PropertyType1;
            public readonly ITypeSignature PropertyType2;

            public Assets( ModuleDeclaration module )
            {
                this.DelegateType = module.FindType( typeof( Delegate ) );
                this.EventType = module.FindType( typeof( Event<> ) );
                this.PropertyType1 = module.FindType( typeof( Property<> ) );
                this.PropertyType2 = module.FindType( typeof( Property<,> ) );
            }
        }

        #endregion

        /// <summary>
        /// Rejects static fields with LA0078 and non-public fields with LA0087 before deferring to
        /// the base checks. Because the static check comes first, a field that is both static and
        /// private reports only LA0078.
        /// </summary>
        public override bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
        {
            FieldDefDeclaration field = (FieldDefDeclaration)adviseAnnotation.TargetElement;

            if ( field.IsStatic )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0078", field );
                return false;
            }

            if ( field.Visibility != Visibility.Public )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0087", adviseAnnotation.Value.Constructor.DeclaringType, adviseAnnotation.TargetElement );
                return false;
            }

            return base.ValidateAdvice( adviseAnnotation );
        }

        #endregion
    }
}
