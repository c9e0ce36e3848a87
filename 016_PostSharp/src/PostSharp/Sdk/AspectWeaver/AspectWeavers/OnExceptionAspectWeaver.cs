/*
 * Weaves aspects that react to exceptions thrown by a target method. Initialize resolves the
 * OnException method of IOnExceptionAspect, loads its optimization flags and builds one
 * OnMethodBoundaryTransformation shared by the weaver, unless that method is flagged as empty.
 * Each aspect instance then resolves its configured exception type and adds a transformation
 * instance for its target method. While the shared transformation is null, whether because
 * OnException is empty or because Initialize has not run, instances add nothing.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Weaver of aspects of type <see cref="IOnExceptionAspect"/>.
    /// </summary>
    internal class OnExceptionAspectWeaver : MethodExecutionAspectWeaver
    {
        /// <summary>
        /// Configuration used when an aspect supplies none; it is shared by all weavers of this
        /// type and handed to the base constructor.
        /// </summary>
        private static readonly OnExceptionAspectConfigurationAttribute defaultConfiguration =
            new OnExceptionAspectConfigurationAttribute();

        private IMethod onExceptionMethod;
        private OnMethodBoundaryTransformation transformation;

        public OnExceptionAspectWeaver()
            : base( defaultConfiguration )
        {
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new OnExceptionAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The lookup of OnException by type and name goes through the module's cache.
            this.onExceptionMethod = this.Module.Cache.GetItem( () => this.Module.FindMethod( this.Module.FindType( typeof (IOnExceptionAspect) ), "OnException" ));

            GenericMethodReference onExceptionMethodRef;
            MethodExecutionAdviceOptimizations onExceptionMethodOptimizations;
            // Yields both a reference usable in woven code and flags describing the advice, such
            // as whether its body is empty.
            this.LoadOptimizations( this.onExceptionMethod, out onExceptionMethodRef, out onExceptionMethodOptimizations );

            // Ignore the aspect if it is an empty implementation.
            if (( onExceptionMethodOptimizations & MethodExecutionAdviceOptimizations.EmptyOnExceptionMethod ) ==
                MethodExecutionAdviceOptimizations.EmptyOnExceptionMethod
                )
            {
                // Returning here leaves transformation null, so every instance later skips its
                // target.
                return;
            }

            // Only onExceptionMethodRef is passed as real advice; the other three reference slots
            // are null, each paired with the EmptyOnExceptionMethod flag.
            this.transformation = new OnMethodBoundaryTransformation(this, null,
                                                                    MethodExecutionAdviceOptimizations.
                                                                        EmptyOnExceptionMethod, onExceptionMethodRef,
                                                                    onExceptionMethodOptimizations, null,
                                                                    MethodExecutionAdviceOptimizations.
                                                                        EmptyOnExceptionMethod, null,
                                                                    MethodExecutionAdviceOptimizations.
                                                                        EmptyOnExceptionMethod);
            this.ApplyWaivedEffects( this.transformation );
        }

        #region AspectWeaverInstance

        private class OnExceptionAspectWeaverInstance : MethodExecutionAspectWeaverInstance
        {
            private readonly OnExceptionAspectWeaver parent;
            /// <summary>
            /// Pulls the ExceptionType setting out of the aspect configuration.
            /// </summary>
            private static readonly ConfigurationGetter<OnExceptionAspectConfiguration, TypeIdentity> ConfigurationGetter =
                new ConfigurationGetter<OnExceptionAspectConfiguration, TypeIdentity>(
                     c => c.ExceptionType );

            public OnExceptionAspectWeaverInstance(OnExceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                :
                    base(aspectWeaver, aspectInstanceInfo)
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                MethodDefDeclaration method = (MethodDefDeclaration) this.TargetElement;

                // Methods that cannot have a body, and weavers whose shared transformation was
                // never built, get no transformation.
                if (!method.MayHaveBody || this.parent.transformation == null)
                    return;

                ITypeSignature exceptionType;
                TypeIdentity typeId = this.GetConfigurationObject(ConfigurationGetter);

                // A runtime Type is preferred and bound requiring a generic instance; otherwise
                // the type is resolved by name through the cache; with no setting, null is passed
                // on unchanged.
                if (typeId != null)
                    if (typeId.Type != null)
                        exceptionType = this.parent.Module.FindType(typeId.Type, BindingOptions.RequireGenericInstance);
                    else
                        exceptionType = this.parent.Module.Cache.GetType(typeId.TypeName);
                else
                    exceptionType = null;

                // The transformation is shared, but each aspect instance gets its own instance
                // carrying its own exception type.
                AspectWeaverTransformationInstance instance = this.parent.transformation.CreateInstance(this, exceptionType);

                adder.Add(this.TargetElement, instance);
            }
        }

        #endregion
    }
}
