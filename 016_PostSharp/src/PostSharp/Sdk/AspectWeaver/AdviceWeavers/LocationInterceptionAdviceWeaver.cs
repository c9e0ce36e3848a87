/*
 * Weaves location-interception advice, which is valid only on a public method of the aspect that
 * takes exactly one LocationInterceptionArgs parameter. Each group picks at most one get-value
 * handler and one set-value handler, records the optimizations analyzed for each, and builds one
 * LocationInterceptionTransformation from them. The pointcut-aware base group selects the fields
 * and properties to intercept. A field receives the transformation instance directly, and a
 * property receives it on every accessor.
 */
#region using
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal class LocationInterceptionAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// Resolved through the module cache in Initialize and compared exactly against the single
        /// parameter type in ValidateAdvice.
        /// </summary>
        private ITypeSignature locationInterceptionArgsType;

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.AspectWeaver.Module;

            this.locationInterceptionArgsType = module.Cache.GetItem( () => module.FindType( typeof( LocationInterceptionArgs ) ) );
        }

        /// <summary>
        /// Checks in order that the target is a method, that it has exactly one parameter of type
        /// LocationInterceptionArgs, and that it is public. The first check that fails writes its
        /// error (LA0084, LA0085 or LA0087) and returns false.
        /// </summary>
        public override bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
        {
            MethodDefDeclaration method = adviseAnnotation.TargetElement as MethodDefDeclaration;


            // The target must be a method.
            if ( method == null)
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0084", adviseAnnotation.Value.Constructor.DeclaringType, adviseAnnotation.TargetElement);
                return false;
            }

            // Validate parameter types.
            if ( method.Parameters.Count != 1
                || !method.Parameters[0].ParameterType.Equals( this.locationInterceptionArgsType ) )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0085", adviseAnnotation.Value.Constructor.DeclaringType, adviseAnnotation.TargetElement );
                return false;
            }

            if ( method.Visibility != Visibility.Public )
            {
                AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0087", adviseAnnotation.Value.Constructor.DeclaringType, adviseAnnotation.TargetElement );
                return false;
            }

            return base.ValidateAdvice( adviseAnnotation );
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new LocationInterceptionAdviceGroup( this );
        }

        #region LocationInterceptionAspectExtensionGroup

        private class LocationInterceptionAdviceGroup : PointcutAwareAdviceGroup
        {
            // The advice method that handles method entry.
            private GenericMethodReference getMethod;

            // The advice method that handles user-set.
            private GenericMethodReference setMethod;
          
            private LocationInterceptionTransformation transformation;

            /// <summary>
            /// These starting values stay in effect only when the group has no advice of that kind;
            /// SetHandler assigns the field otherwise.
            /// </summary>
            private LocationInterceptionAdviceOptimizations getOpt = (LocationInterceptionAdviceOptimizations) 3079;
            private LocationInterceptionAdviceOptimizations setOpt = (LocationInterceptionAdviceOptimizations) 3079;

            /// <summary>
            /// Limits the pointcut to fields and properties.
            /// </summary>
            public LocationInterceptionAdviceGroup(AdviceWeaver parent)
                : base( parent, MulticastTargets.Field | MulticastTargets.Property, (MulticastAttributes) 868350 )
            {
                
            }

            protected override void Initialize()
            {
                base.Initialize();


                foreach ( IAnnotationInstance annotation in Annotations )
                {
                    // Advice is routed by the full name of its attribute type; annotations of any
                    // other type are ignored.
                    switch (((INamedType) annotation.Value.Constructor.DeclaringType).Name)
                    {
                        case "PostSharp.Aspects.Advices.OnLocationGetValueAdvice":
                            SetHandler( ref this.getMethod, out this.getOpt, annotation );
                            break;

                        case "PostSharp.Aspects.Advices.OnLocationSetValueAdvice":
                            SetHandler( ref this.setMethod, out this.setOpt, annotation );
                            break;
                    }
                }

                
                // Either handler is still null when the aspect declares no advice of that kind.
                transformation = new LocationInterceptionTransformation( this.AdviceWeaver.AspectWeaver, this.getMethod, this.getOpt, this.setMethod, this.setOpt );
                this.PrepareTransformation( transformation );
            }

            protected override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance,
                MetadataDeclaration targetElement, AspectWeaverTransformationAdder adder )
            {
                // One instance per targeted member, shared by all the places it is added to below.
                AspectWeaverTransformationInstance transformationInstance = transformation.CreateInstance( aspectWeaverInstance, (IMember) targetElement );

                PropertyDeclaration property = targetElement as PropertyDeclaration;
                if ( property != null )
                {
                    // A property gets a null transformation on itself, while the actual
                    // interception instance is added to each of its accessor methods.
                    adder.AddNullTransformation( property );

                    foreach ( MethodSemanticDeclaration accessor in property.Members )
                        adder.Add( accessor.Method, transformationInstance );
                }
                else
                {
                    FieldDefDeclaration field = (FieldDefDeclaration) targetElement;
                    adder.Add( field, transformationInstance );
                }

            }
        
            /// <summary>
            /// The first advice of a kind becomes the handler, with optimizations computed by the
            /// advice analyzer and an empty generic map. A second advice of the same kind writes
            /// LA0059 naming both methods, keeps the first handler, and sets the optimizations to
            /// None.
            /// </summary>
            private void SetHandler( ref GenericMethodReference handler, out LocationInterceptionAdviceOptimizations optimizations, IAnnotationInstance annotation )
            {
                if ( handler != null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0059", this.AdviceWeaver.AspectWeaver.AspectType,
                     handler.Method.Name, ((IMethod) annotation.TargetElement).Name );
                    optimizations = LocationInterceptionAdviceOptimizations.None;
                    
                }
                else
                {
                    MethodDefDeclaration method = (MethodDefDeclaration) annotation.TargetElement;
                    optimizations = AdviceAnalyzers.LocationInterceptionAdviceAnalyzer.GetOptimizations( method );
                    handler = new GenericMethodReference( method, GenericMap.Empty );
                }


            }


        }
        #endregion
    }
}
