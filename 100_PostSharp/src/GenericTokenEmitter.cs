/*
 * Emits IL that leaves a reflection handle for a generic method instance on the stack. It either
 * loads method and type tokens and resolves them with a cached two-token call, or, for a
 * non-generic instance with a helper field, reads that field's canonical generic instance.
 */
using PostSharp.Sdk.CodeModel;

internal static class GenericTokenEmitter
{
    public static void EmitGenericMemberLoad(MetadataDeclaration generic, PostSharp.Sdk.AspectInfrastructure.MethodMapping genericMap, InstructionWriter writer, FieldDefDeclaration helperField)
    {
        ModuleDeclaration module = generic.Module;
        // The cast throws InvalidCastException when the declaration is not a generic method
        // definition.
        IGenericMethodDefinition definition = (IGenericMethodDefinition)generic;
        IMethod genericMethodInstance = definition.GetGenericInstance(genericMap.GenericMap);
        IType declaringType = genericMethodInstance.DeclaringType;

        // Any generic instance, in the method or its declaring type, or a missing helper field
        // forces the token path, which passes the declaring type so the handle resolves against
        // the closed type.
        if (genericMethodInstance.IsGenericInstance || declaringType.IsGenericInstance || helperField == null)
        {
            writer.EmitInstructionMethod(OpCodeNumber.Ldtoken, genericMethodInstance);
            writer.EmitInstructionType(OpCodeNumber.Ldtoken, declaringType);
            writer.EmitInstructionMethod(OpCodeNumber.Call, module.Cache.GetItem<IMethod>(module.Cache.MethodBaseGetMethodFromHandle2));
        } 
        else
        {
            // Only reached for a non-generic instance whose helper field exists, so no token
            // resolution is emitted.
            writer.EmitInstructionField(OpCodeNumber.Ldsfld, GenericHelper.GetCanonicalGenericInstance(helperField));
        }
    }
}
