using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    // The visibility test that 100's compiler adapters make on a backing field.
    public sealed partial class FieldDefDeclaration
    {
        /// <summary>
        /// Determines whether the field is public.
        /// </summary>
        public bool IsPublic() => ( this.Attributes & FieldAttributes.FieldAccessMask ) == FieldAttributes.Public;
    }
}
