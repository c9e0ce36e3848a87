using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.DebuggerEnhancers
{
    /// <summary>
    /// The enhancer that the built-in plug-in binds to <see cref="IntroduceInterfaceAttribute"/>: on an aspect type, the
    /// methods that implement the interfaces it introduces (called by the members introduced into the target type) get
    /// the behavior; any other declaration gets it as from the default <see cref="DebuggerAspectEnhancer"/>.
    /// </summary>
    internal sealed class IntroduceInterfaceDebuggerAspectEnhancer : IDebuggerAspectEnhancer
    {
        private readonly DebuggerAspectEnhancer defaultEnhancer = new DebuggerAspectEnhancer();
        private IType introduceInterfaceAttributeType;

        public void Initialize( ModuleDeclaration module )
        {
            this.defaultEnhancer.Initialize( module );
            this.introduceInterfaceAttributeType = (IType) module.FindType( typeof(IntroduceInterfaceAttribute) );
        }

        public void Enhance( MetadataDeclaration declaration, DebuggerStepOverAspectBehavior behavior )
        {
            TypeDefDeclaration aspectType = declaration as TypeDefDeclaration;
            if ( aspectType == null )
            {
                this.defaultEnhancer.Enhance( declaration, behavior );
                return;
            }

            IEnumerator<CustomAttributeDeclaration> attributes = aspectType.CustomAttributes.GetByTypeEnumerator( this.introduceInterfaceAttributeType );
            while ( attributes.MoveNext() )
            {
                ITypeSignature interfaceType = (ITypeSignature) attributes.Current.ConstructorArguments[0].Value.Value;

                foreach ( MethodDefDeclaration interfaceMethod in interfaceType.GetTypeDefinition().Methods )
                {
                    GenericMethodReference implementation = interfaceMethod.FindOverride( aspectType );
                    if ( implementation != null )
                    {
                        this.defaultEnhancer.Enhance( implementation.Method, behavior );
                    }
                }
            }
        }
    }
}
