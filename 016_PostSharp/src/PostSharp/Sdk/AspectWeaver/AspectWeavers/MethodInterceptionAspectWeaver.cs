/*
 * Weaves method-interception aspects into methods. Initialize resolves the OnInvoke advice of
 * IMethodInterceptionAspect, finds and analyzes the aspect type's implementation, and builds one
 * MethodInterceptionTransformation that all instances share. ValidateAspectInstance rejects
 * instance and static constructors with errors. Each remaining aspect instance creates its own
 * transformation instance from the shared one and attaches it to its target method.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.AdviceAnalyzers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Weaver of aspects of type <see cref="IMethodInterceptionAspect"/>.
    /// </summary>
    internal class MethodInterceptionAspectWeaver : MethodLevelAspectWeaver
    {
        private Assets assets;
        private MethodInterceptionTransformation transformation;

        /// <summary>
        /// Static default configuration, shared by every weaver of this type and handed to the base
        /// constructor.
        /// </summary>
        private static readonly MethodInterceptionAspectConfigurationAttribute defaultConfiguration =
            new MethodInterceptionAspectConfigurationAttribute();


        /// <summary>
        /// Only methods are declared as targets, and ValidateAspectInstance screens constructors
        /// again by name.
        /// </summary>
        public MethodInterceptionAspectWeaver()
            : base( defaultConfiguration, MulticastTargets.Method )
        {
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new MethodInterceptionAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The OnInvoke definition depends only on the module, so it is built through the
            // module cache's factory.
            this.assets =
                this.AspectWeaverTask.Project.Module.Cache.GetItem( () => new Assets( this.AspectWeaverTask.Project.Module ) );

            // The implementation found on the aspect type, together with its analyzed flags, feeds
            // the single transformation shared by all instances.
            GenericMethodReference onInvocationMethod = this.assets.OnInvocationMethod.FindOverride( this.AspectType );
            MethodInterceptionAdviceOptimizations onInvocationOptimizations =
                MethodInterceptionAdviceAnalyzer.GetOptimizations( onInvocationMethod.Method );


            this.transformation = new MethodInterceptionTransformation( this, onInvocationMethod, onInvocationOptimizations );
            this.ApplyWaivedEffects( this.transformation );
        }

        public override bool ValidateAspectInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // Base validation runs first; if it fails, the constructor name checks are skipped.
            if (!base.ValidateAspectInstance(aspectInstanceInfo))
                return false;

            // The cast assumes every target that reaches this point is a method definition.
            MethodDefDeclaration method = (MethodDefDeclaration) aspectInstanceInfo.TargetElement;

            // ".ctor" and ".cctor" are the CLI metadata names for instance and static
            // constructors. For example, applying the aspect to a class's constructor reports
            // error LA0113 with the aspect name and the declaring type, and the instance is
            // rejected.
            if (method.Name == ".ctor")
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error,
                                                       "LA0113",
                                                          this.GetAspectDisplayName(),
                                                          method.DeclaringType);
                return false;
            }


            // The static constructor gets its own check so that it reports its own error, LA0114.
            if (method.Name == ".cctor")
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error,
                                                       "LA0114",
                                                       this.GetAspectDisplayName(),
                                                       method.DeclaringType);
                return false;
            }

            return true;
        }
        
        #region AspectWeaverInstance

        private class MethodInterceptionAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            private readonly MethodInterceptionAspectWeaver parent;

            public MethodInterceptionAspectWeaverInstance(MethodInterceptionAspectWeaver aspectWeaver,
                                                          AspectInstanceInfo aspectInstanceInfo)
                :
                    base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // The instance is built from the aspect instance alone; no configuration value is
                // passed.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this );

                adder.Add( this.TargetElement, instance );
            }
        }

        #endregion

        #region Assets

        private class Assets
        {
            /// <summary>
            /// The definition of OnInvoke on IMethodInterceptionAspect, found by name and used as
            /// the starting point for FindOverride.
            /// </summary>
            public readonly MethodDefDeclaration OnInvocationMethod;

            public Assets(ModuleDeclaration module)
            {
                this.OnInvocationMethod =
                    module.FindMethod( module.FindType( typeof (IMethodInterceptionAspect) ), "OnInvoke" ).GetMethodDefinition();
            }
        }

        #endregion
    }
}
