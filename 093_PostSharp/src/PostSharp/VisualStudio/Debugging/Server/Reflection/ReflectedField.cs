/*
 * Represents a field by its module and metadata token. DeclaringType is resolved on every read: it
 * takes the module's metadata import, reads the field's parent type token, and maps that token
 * through the module's GetTypeDef. The import is released in finally.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    internal class ReflectedField : IReflectedField
    {
        private IReflectionProvider provider;

        public IReflectedModule DeclaringModule { get; }

        /// <summary>
        /// Not cached, so each access repeats the metadata lookup.
        /// </summary>
        public IReflectedType DeclaringType => GetDeclaringType(this);

        public int Token { get; }

        public ReflectedField(IReflectionProvider provider, ReflectedModule declaringModule, int token)
        {
            this.provider = provider;
            this.DeclaringModule = declaringModule;
            this.Token = token;
        }

        static IReflectedType GetDeclaringType(ReflectedField field)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = field.DeclaringModule.GetMetadataImport();
                // Null when the module cannot supply a metadata import.
                if (metadataImport == null)
                    return null;

                if (!MetadataImportHelpers.GetMemberParentTypeToken(metadataImport, field.Token, out var declaringTypeRef))
                    return null;

                return field.DeclaringModule.GetTypeDef(declaringTypeRef);
            }
            finally
            {
                // Releases the COM reference taken for this lookup only when the import really is
                // a COM object.
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }
    }
}
