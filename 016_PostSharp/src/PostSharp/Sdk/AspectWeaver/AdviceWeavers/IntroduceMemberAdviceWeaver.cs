/*
 * Weaves member-introduction advice for methods, properties and events declared on the aspect.
 * Grouping keys put a property or event into one group together with its accessor methods, and
 * each group builds one transformation whose kind follows the master annotation's target. Each
 * aspect instance then gets an instance of that transformation attached to its target's declaring
 * type. The weaver resolves CopyCustomAttributesAttribute once during its own initialization. The
 * groups use it to collect copy settings for the introduced member and for each accessor, and an
 * accessor with its own annotation uses that attribute instead of the master's.
 */
#region using

using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal class IntroduceMemberAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// Resolved in Initialize; the groups use it to find CopyCustomAttributes attributes on
        /// advised members.
        /// </summary>
        private IType copyCustomAttributesAttributeType;

        protected override void Initialize()
        {
            base.Initialize();

            // Uses the module of the aspect type, because the advised members and their custom
            // attributes are declared there.
            ModuleDeclaration module = this.AspectWeaver.AspectType.Module;

            this.copyCustomAttributesAttributeType = module.Cache.GetItem( () => (IType) module.FindType( typeof( CopyCustomAttributesAttribute ) ) );
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new IntroduceMemberAdviceGroup( this );
        }

        /// <summary>
        /// Only public members of the aspect can be introduced; any other visibility writes LA0087
        /// and fails validation.
        /// </summary>
        public override bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
        {
            IMember member = (IMember)adviseAnnotation.TargetElement;

            // The member must be public.
            if ( member.Visibility != Visibility.Public )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0087",  adviseAnnotation.Value.Constructor.DeclaringType, adviseAnnotation.TargetElement );
                return false;
            }

            return base.ValidateAdvice( adviseAnnotation );
        }

        /// <summary>
        /// Builds keys so that a member and its accessors share a key string. An event named
        /// Changed gets "event:Changed" with true, and its add method gets "event:Changed" with
        /// false. A method that is no accessor gets an empty key string with true.
        /// </summary>
        protected override AdviceGroupingKey GetGroupingKey(IAnnotationInstance adviseAnnotation)
        {
            switch ( adviseAnnotation.TargetElement.GetTokenType() )
            {
                case TokenType.Event:
                    return new AdviceGroupingKey( "event:" + ( (EventDeclaration) adviseAnnotation.TargetElement ).Name, true );

                case TokenType.MethodDef:
                    MethodDefDeclaration method = (MethodDefDeclaration) adviseAnnotation.TargetElement;
                    // Properties are searched before events, and the first one owning the method
                    // decides the key.
                    foreach( PropertyDeclaration property in method.DeclaringType.Properties )
                        if ( property.Members.GetByMethod( method ) != null )
                            return new AdviceGroupingKey( "property:" + property.Name, false );

                    foreach ( EventDeclaration ev in method.DeclaringType.Events )
                        if ( ev.Members.GetByMethod( method ) != null )
                            return new AdviceGroupingKey( "event:" + ev.Name, false );

                    return new AdviceGroupingKey( "", true );

                case TokenType.Property:
                    return new AdviceGroupingKey( "property:" + ( (PropertyDeclaration) adviseAnnotation.TargetElement ).Name, true );

                default:
                    // IntroduceMember advice is expected only on events, methods and properties.
                    throw new AssertionFailedException( "Unexpected target for handler IntroduceMemberAttribute." );
            }
        }

        #region IntroduceMemberAdviceGroup

        /// <summary>
        /// Builds one introduce transformation from the group's master annotation, including
        /// per-accessor information for properties and events, and creates instances of it for each
        /// aspect instance.
        /// </summary>
        private class IntroduceMemberAdviceGroup : AdviceGroup
        {
            private readonly IntroduceMemberAdviceWeaver parent;
            private IntroduceMemberTransformation transformation;


            public IntroduceMemberAdviceGroup( IntroduceMemberAdviceWeaver parent )
                : base( parent )
            {
                this.parent = parent;
            }

            protected override void Initialize()
            {
                base.Initialize();

                // The as-cast yields null when the master annotation targets a property or event,
                // so member-level info then carries no method.
                IntroduceMemberStaticInfo staticInfo = new IntroduceMemberStaticInfo( MasterAnnotation.TargetElement as MethodDefDeclaration,
                    CustomAttributeHelper.ConstructRuntimeObject<IntroduceMemberAttribute>( this.MasterAnnotation.Value ),
                    this.GetCopyCustomAttributesInfo( MasterAnnotation.TargetElement ));


                switch ( MasterAnnotation.TargetElement.GetTokenType() )
                {
                    case TokenType.MethodDef:
                        this.transformation = new IntroduceMethodTransformation( this.AdviceWeaver.AspectWeaver, staticInfo);
                        break;

                    case TokenType.Property:
                        PropertyDeclaration property = (PropertyDeclaration) MasterAnnotation.TargetElement;

                        // Properties and events also get a dictionary that holds separate info for
                        // each accessor.
                        this.transformation = new IntroducePropertyTransformation( this.AdviceWeaver.AspectWeaver, property, staticInfo,
                            this.GetIntroduceMemberStaticInfoDictionary( staticInfo.Attribute, property) );

                        break;

                    case TokenType.Event:
                        EventDeclaration event_ = (EventDeclaration) MasterAnnotation.TargetElement;
                        this.transformation = new IntroduceEventTransformation( this.AdviceWeaver.AspectWeaver, event_, staticInfo, 
                            this.GetIntroduceMemberStaticInfoDictionary( staticInfo.Attribute, event_) );
                        break;

                    default:
                        throw new AssertionFailedException( "Unexpected target for handler IntroduceMemberAttribute." );

                }

                this.PrepareTransformation( this.transformation );
            }

            /// <summary>
            /// Returns copy-custom-attribute information for every CopyCustomAttributes attribute
            /// on the element, or null rather than an empty collection when there are none. The
            /// list is allocated only on the first match.
            /// </summary>
            private ICollection<CopyCustomAttributesInfo> GetCopyCustomAttributesInfo( MetadataDeclaration targetElement )
            {
                List<IAnnotationValue> annotations = null;

                IEnumerator<CustomAttributeDeclaration> customAttributes = targetElement.CustomAttributes.GetByTypeEnumerator( this.parent.copyCustomAttributesAttributeType );
                while ( customAttributes.MoveNext() )
                {
                    if ( annotations == null )
                        annotations = new List<IAnnotationValue>( targetElement.CustomAttributes.Count );

                    annotations.Add( customAttributes.Current );
                }

                if ( annotations != null )
                    return CopyCustomAttributesHelper.GetCustomAttributesInfos( annotations.ToArray(), targetElement );
                else
                    return null;
            }

            /// <summary>
            /// For each accessor of the property or event, uses the attribute of an annotation
            /// placed directly on that accessor method, or the member's default attribute when
            /// there is none. For example, if only the setter of a property is annotated, the
            /// setter gets its own attribute and the getter gets the default one.
            /// </summary>
            private IntroduceMemberStaticInfoDictionary GetIntroduceMemberStaticInfoDictionary( IntroduceMemberAttribute defaultAttribute, MethodGroupDeclaration methodGroup )
            {
                IntroduceMemberStaticInfoDictionary dictionary = new IntroduceMemberStaticInfoDictionary( methodGroup.Members.Count );

                foreach ( MethodSemanticDeclaration memberInfo in methodGroup.Members )
                {
                    IntroduceMemberAttribute instanceAttribute = defaultAttribute;

                    foreach ( IAnnotationInstance annotation in Annotations )
                    {
                        // Casts to object force reference comparison; the first matching
                        // annotation wins.
                        if ( (object) annotation.TargetElement == (object) memberInfo.Method )
                        {
                            instanceAttribute = CustomAttributeHelper.ConstructRuntimeObject<IntroduceMemberAttribute>( annotation.Value );
                            break;
                        }
                    }

                    dictionary.Add( memberInfo, new IntroduceMemberStaticInfo( memberInfo.Method, instanceAttribute, this.GetCopyCustomAttributesInfo( memberInfo.Method ) ) );
                }

                return dictionary;
            }


            /// <summary>
            /// Notifies the <see cref="AdviceGroup"/> that it should make its transformation instances available
            /// to the <see cref="AspectWeaver"/>.
            /// </summary>
            /// <param name="aspectWeaverInstance">The <see cref="AspectWeaverInstance"/> for which
            /// transformation instances should be provided.</param>
            /// <param name="adder">A <see cref="AspectWeaverTransformationAdder"/> that should be used
            /// to declare transformation instances.</param>
            public override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder )
            {
                IType targetType = aspectWeaverInstance.TargetElement.ParentType;
                if ( targetType == null )
                {
                    // An introduced member needs a declaring type to be added to; otherwise LA0088
                    // is written and nothing is added.
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0088", "IntroduceMember", aspectWeaverInstance.TargetElement.GetTokenType(), aspectWeaverInstance.TargetElement );
                    return;
                }


                // Dispatches on the same token type that Initialize used, so each Provide method's
                // cast matches the transformation type created there.
                switch ( this.MasterAnnotation.TargetElement.GetTokenType() )
                {
                    case TokenType.MethodDef:
                        this.ProvideMethodTransformation( aspectWeaverInstance, adder );
                        break;

                    case TokenType.Property:
                        this.ProvidePropertyTransformation( aspectWeaverInstance, adder );
                        break;

                    case TokenType.Event:
                        this.ProvideEventTransformation( aspectWeaverInstance, adder );
                        break;

                    default:
                        throw new AssertionFailedException( "Unexpected target for handler IntroduceMemberAttribute." );
                }
            }

            /// <summary>
            /// Each of the three Provide methods creates one instance for the aspect instance and
            /// attaches it to the target's declaring type, with DeclaringType as the dependency
            /// target.
            /// </summary>
            private void ProvideEventTransformation( AspectWeaverInstance context,
                AspectWeaverTransformationAdder transformationInstances )
            {
                // Create the transformation instance.
                AspectWeaverTransformationInstance transformationInstance =
                    ((IntroduceEventTransformation) this.transformation).CreateInstance( context );

                // Add the transformation instance.
                transformationInstances.Add( (IMetadataDeclaration) context.TargetElement.ParentType, transformationInstance, AspectDependencyTarget.DeclaringType );
            }

            private void ProvidePropertyTransformation( AspectWeaverInstance context,
                AspectWeaverTransformationAdder transformationInstances )
            {
                // Create the transformation instance.
                AspectWeaverTransformationInstance transformationInstance =
                    (( IntroducePropertyTransformation) this.transformation).CreateInstance( context );

                // Add the transformation instance.
                transformationInstances.Add( (IMetadataDeclaration) context.TargetElement.ParentType, transformationInstance, AspectDependencyTarget.DeclaringType );
            }

            private void ProvideMethodTransformation( AspectWeaverInstance context,
                AspectWeaverTransformationAdder transformationInstances )
            {
                // Create the transformation instance.

                AspectWeaverTransformationInstance transformationInstance =
                    ( (IntroduceMethodTransformation) this.transformation ).CreateInstance( context );

                // Add the transformation instance.
                transformationInstances.Add( (IMetadataDeclaration) context.TargetElement.ParentType, transformationInstance, AspectDependencyTarget.DeclaringType );
                
            }   
        }
        #endregion
    }
}
