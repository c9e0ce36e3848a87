#region using directives


#endregion

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Structural transformation on the namespace (types, nested types, fields, methods).
    /// </summary>
    public abstract class StructuralTransformation : AspectWeaverTransformation
    {

        /// <summary>
        /// Initializes a new <see cref="StructuralTransformation"/>.
        /// </summary>
        /// <param name="aspectWeaver">The <see cref="PostSharp.Sdk.AspectWeaver.AspectWeaver"/> that creates the current instance.</param>
        protected StructuralTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
        }
    }
}
