/*
 * Emits instructions that push the reflection object for a mapped method onto the stack, either
 * from a cached static field or by resolving handles at run time.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    static class RuntimeContextHelper
    {

        public static void  EmitStoreValues(MetadataDeclaration targetElement, PostSharp.Sdk.AspectInfrastructure.MethodMapping methodMapping,
            InstructionWriter writer, FieldDefDeclaration methodInfoFieldDef)
        {
            ModuleDeclaration module = targetElement.Module;
            // The cast throws InvalidCastException when the target element is not a generic method
            // definition; the mapping's generic map then binds it to concrete arguments.
            IGenericMethodDefinition methodToBind = (IGenericMethodDefinition)targetElement;
            IMethod parametrizedMethodSignature = methodToBind.GetGenericInstance(methodMapping.GenericMap);
            IType parametrizedContainerSignature = parametrizedMethodSignature.DeclaringType;
            // Handles are resolved at run time when the method or its declaring type is a generic
            // instance, or when no cache field is given. For example, a method of a generic type
            // bound to int takes this path.
            bool runtimeParametrized = parametrizedMethodSignature.IsGenericInstance || parametrizedContainerSignature.IsGenericInstance ||
                                       methodInfoFieldDef == null;

            // Emit the instructions that load the method info.
            if (runtimeParametrized)
            {
                // Runtime parameterisation (uncached)
                writer.EmitInstructionMethod(OpCodeNumber.Ldtoken, parametrizedMethodSignature);
                writer.EmitInstructionType(OpCodeNumber.Ldtoken, parametrizedContainerSignature);
                // Passing both the method and the type handle lets members of generic types
                // resolve with their concrete arguments; the other branch loads the field's
                // canonical generic instance.
                writer.EmitInstructionMethod(OpCodeNumber.Call, module.Cache.GetItem(module.Cache.MethodBaseGetMethodFromHandle2));
            }
            else
            {
                // Cached value
                writer.EmitInstructionField(OpCodeNumber.Ldsfld, GenericHelper.GetCanonicalGenericInstance(methodInfoFieldDef));
            }
        }

    }
}
