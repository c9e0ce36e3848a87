/*
 * Emits IL that pushes a method reference, either resolving ldtoken handles at run time or reading
 * a precomputed static token field.
 */
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

internal static class GenericHandleEmitter
{
    public static void EmitGenericHandle( MetadataDeclaration method, MethodMapping map, InstructionWriter writer, FieldDefDeclaration tokenField )
    {
        ModuleDeclaration module = method.Module;
        IGenericMethodDefinition genericMethodDefinition = (IGenericMethodDefinition) method;
        IMethod genericMethod = genericMethodDefinition.GetGenericInstance( map.GenericMap );
        IType declaringType = genericMethod.DeclaringType;

        // Generic instances need the declaring type's token as well, so a stored field is used
        // only when neither side is a generic instance and a field was given.
        if ( genericMethod.IsGenericInstance || declaringType.IsGenericInstance || tokenField == null )
        {
            writer.EmitInstructionMethod( OpCodeNumber.Ldtoken, genericMethod );
            writer.EmitInstructionType( OpCodeNumber.Ldtoken, declaringType );
            writer.EmitInstructionMethod( OpCodeNumber.Call, module.Cache.GetItem( module.Cache.MethodBaseGetMethodFromHandle2 ) );
            return;
        }
        else
        {
            // Reads the token field through its canonical generic instance.
            writer.EmitInstructionField( OpCodeNumber.Ldsfld, GenericHelper.GetCanonicalGenericInstance( tokenField ) );
        }
    }
}
