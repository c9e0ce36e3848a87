/*
 * Builds a binding type that needs no extra members. Both factories just forward the caller's base
 * constructor and type arguments to the base class's CreateBindingTypeImpl and add nothing more,
 * unlike the location builder, which also emits getters.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    using System.Collections.Generic;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;

    internal class OtherBindingTypeBuilder : BindingTypeBuilder
    {
        public static BindingTypeBuilder CreateBindingType(MethodBodyTransformationContext context, string baseName, 
            IGenericMethodDefinition baseConstructor, GenericMap baseConstructorTypeArguments)
        {
            // Uses the generic parameters of the transformed method and its declaring type, and
            // places the binding type in the context's BindingsContainerType.
            MethodDefDeclaration method = context.InstructionBlock.MethodBody.Method;
            return OtherBindingTypeBuilder.CreateBindingType(context.BindingsContainerType, method.DeclaringType.GenericParameters, method.GenericParameters, 
                baseName, baseConstructor, baseConstructorTypeArguments);
        }

        public static BindingTypeBuilder CreateBindingType(TypeDefDeclaration containerType,
            IList<GenericParameterDeclaration> typeGenericParameters,
            IList<GenericParameterDeclaration> methodGenericParameters, 
            string baseName,           
            IGenericMethodDefinition baseConstructor,
            GenericMap baseConstructorTypeArguments)
        {
            OtherBindingTypeBuilder builder = new OtherBindingTypeBuilder();
            builder.CreateBindingTypeImpl(containerType, typeGenericParameters, methodGenericParameters, baseName, baseConstructor, baseConstructorTypeArguments);
            return builder;
        }
    }
}
