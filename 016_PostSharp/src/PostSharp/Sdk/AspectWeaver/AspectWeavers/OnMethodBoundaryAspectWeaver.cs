/*
 * Weaves aspects whose OnEntry, OnSuccess, OnExit and OnException advices run around a method's
 * execution. Initialize takes the four interface methods from a module-cached Assets object and
 * resolves and analyzes the aspect's implementation of each through LoadOptimizations. It then
 * builds one OnMethodBoundaryTransformation that every aspect instance shares. Each instance
 * creates a transformation instance with a null second argument and attaches it to its target.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Weaver of aspects of type <see cref="IOnMethodBoundaryAspect"/>.
    /// </summary>
    internal class OnMethodBoundaryAspectWeaver : MethodExecutionAspectWeaver
    {
        /// <summary>
        /// Holds the four interface advice methods; it is filled from the module cache in
        /// Initialize.
        /// </summary>
        private Assets assets;
        private OnMethodBoundaryTransformation transformation;

        /// <summary>
        /// Static default configuration, shared by all weavers of this type and handed to the base
        /// constructor.
        /// </summary>
        private static readonly OnMethodBoundaryAspectConfigurationAttribute defaultConfiguration =
            new OnMethodBoundaryAspectConfigurationAttribute();

        public OnMethodBoundaryAspectWeaver()
            : base( defaultConfiguration )
        {
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new OnMethodBoundaryAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The advice lookups depend only on the module, so they are built through the module
            // cache's factory.
            this.assets =
                this.Module.Cache.GetItem( () => new Assets( this.Module ));

            GenericMethodReference onEntryMethodRef;
            MethodExecutionAdviceOptimizations onEntryMethodOptimizations;
            GenericMethodReference onSuccessMethodRef;
            MethodExecutionAdviceOptimizations onSuccessMethodOptimizations;
            GenericMethodReference onExitMethodRef;
            MethodExecutionAdviceOptimizations onExitMethodOptimizations;
            GenericMethodReference onExceptionMethodRef;
            MethodExecutionAdviceOptimizations onExceptionMethodOptimizations;

            // Each call fills one matched pair, the aspect's implementation of one advice and that
            // implementation's optimization flags.
            this.LoadOptimizations(assets.OnEntryMethod, out onEntryMethodRef, out onEntryMethodOptimizations);
            this.LoadOptimizations(assets.OnSuccessMethod, out onSuccessMethodRef, out onSuccessMethodOptimizations);
            this.LoadOptimizations(assets.OnExitMethod, out onExitMethodRef, out onExitMethodOptimizations);
            this.LoadOptimizations(assets.OnExceptionMethod, out onExceptionMethodRef, out onExceptionMethodOptimizations);

            // The constructor takes the pairs in the order entry, exception, exit, success, which
            // differs from the order they were loaded, so each reference must be passed with the
            // flags of the same name.
            this.transformation = new OnMethodBoundaryTransformation( this, onEntryMethodRef, onEntryMethodOptimizations,
                                                                      onExceptionMethodRef,
                                                                      onExceptionMethodOptimizations, onExitMethodRef,
                                                                      onExitMethodOptimizations, onSuccessMethodRef,
                                                                      onSuccessMethodOptimizations );
            this.ApplyWaivedEffects( this.transformation );
        }

        #region AspectWeaverInstance

        private class OnMethodBoundaryAspectWeaverInstance : MethodExecutionAspectWeaverInstance
        {
            private readonly OnMethodBoundaryAspectWeaver parent;

            public OnMethodBoundaryAspectWeaverInstance(OnMethodBoundaryAspectWeaver aspectWeaver,
                                                        AspectInstanceInfo aspectInstanceInfo)
                :
                    base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                // The second argument is the exception-type slot that OnExceptionAspectWeaver
                // fills from configuration; no exception type is given here.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance( this, null );
                adder.Add( this.TargetElement, instance );
            }
        }

        #endregion

        #region Assets

        private class Assets
        {
            /// <summary>
            /// Kept as IMethod rather than definitions, because LoadOptimizations calls
            /// GetMethodDefinition itself.
            /// </summary>
            public readonly IMethod OnEntryMethod;
            public readonly IMethod OnExceptionMethod;
            public readonly IMethod OnExitMethod;
            public readonly IMethod OnSuccessMethod;

            public Assets(ModuleDeclaration module)
            {
                // All four advices are looked up by name on IOnMethodBoundaryAspect.
                this.OnEntryMethod =
                    module.FindMethod( module.FindType( typeof (IOnMethodBoundaryAspect) ), "OnEntry" );
                this.OnExitMethod =
                    module.FindMethod( module.FindType( typeof (IOnMethodBoundaryAspect) ), "OnExit" );
                this.OnSuccessMethod =
                    module.FindMethod( module.FindType( typeof (IOnMethodBoundaryAspect) ), "OnSuccess" );
                this.OnExceptionMethod =
                    module.FindMethod( module.FindType( typeof (IOnMethodBoundaryAspect) ), "OnException" );
            }
        }

        #endregion
    }
}
