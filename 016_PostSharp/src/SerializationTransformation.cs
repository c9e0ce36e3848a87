/*
 * Declares the structural transformation that SerializableAspectWeaver registers on each target,
 * shown under the display name PSerializable.
 */
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

internal partial class SerializableAspectWeaver
{
    /// <summary>
    /// Transformation composed by the <see cref="SerializableAspectWeaver"/>.
    /// </summary>
    private class SerializationTransformation : StructuralTransformation
    {
        public SerializationTransformation( SerializableAspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
        }

        public override string GetDisplayName( MethodSemantics semantic )
        {
            // The same name is returned for every method semantic.
            return "PSerializable";
        }

       
    }
}
