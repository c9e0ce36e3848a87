/*
 * Emits IL that pushes the reflection method object for a target method, specialized through the
 * generic map of a method mapping.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver
{
    static class RuntimeContextHelper
    {
        public static void EmitStoreValues
              (MetadataDeclaration targetElement, MethodMapping methodMapping,
               InstructionWriter writer, FieldDefDeclaration methodInfoFieldDef)
        {
            ModuleDeclaration module = targetElement.Module;
            // The cast requires targetElement to be a generic method definition and throws
            // InvalidCastException otherwise.
            IGenericMethodDefinition targetMethod = (IGenericMethodDefinition)targetElement;
            IMethod targetMethodInstance = targetMethod.GetGenericInstance(methodMapping.GenericMap);

            IType targetTypeInstance = targetMethodInstance.DeclaringType;

            // If the target method has parameters or the declaring type has parameters, we have 
            // to generate an instance. Otherwise, we can resolve it at compile-time.

            if (targetMethodInstance.IsGenericInstance || targetTypeInstance.IsGenericInstance || methodInfoFieldDef == null)
            {
                // Both the method token and its declaring type token are pushed, so
                // MethodBase.GetMethodFromHandle resolves the method in the instantiated declaring
                // type.
                writer.EmitInstructionMethod(OpCodeNumber.Ldtoken, targetMethodInstance);
                writer.EmitInstructionType(OpCodeNumber.Ldtoken, targetTypeInstance);
                writer.EmitInstructionMethod(OpCodeNumber.Call, module.Cache.GetItem(module.Cache.MethodBaseGetMethodFromHandle2));
            }
            else
            {
                // In the non-generic case with a cache field available, the stored value is loaded
                // from the field instead of being resolved from tokens.
                writer.EmitInstructionField(OpCodeNumber.Ldsfld, 
                                            GenericHelper.GetCanonicalGenericInstance(methodInfoFieldDef));
            }
        }
    }
}
