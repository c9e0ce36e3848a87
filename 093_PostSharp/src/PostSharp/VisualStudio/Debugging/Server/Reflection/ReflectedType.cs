/*
 * Represents a type definition by its module and token. Name is computed once, in the constructor,
 * as the '+'-joined full name. DeclaringType and BaseType are recomputed on every access. Each
 * lookup obtains an IMetadataImport from the declaring module and releases it in finally.
 * FindField searches this type and then its base types, while FindMethod accepts a name only if it
 * is unique.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    internal class ReflectedType : IReflectedType
    {
        private IReflectionProvider provider;

        public IReflectedModule DeclaringModule { get; }

        public IReflectedType DeclaringType => GetDeclaringType(this);

        public IReflectedType BaseType => GetBaseType(this);

        public int Token { get; }

        public string Name { get; }

        public ReflectedType(IReflectionProvider provider, ReflectedModule module, int token)
        {
            this.provider = provider;
            this.DeclaringModule = module;
            this.Token = token;

            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = DeclaringModule.GetMetadataImport();
                // If the lookup fails, the out value is null, so Name stays null.
                MetadataImportHelpers.GetTypeFullName(metadataImport, Token, out var typeName);
                Name = typeName;
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }

        public IReflectedMethod FindMethod(string methodName)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                    return null;

                if (!MetadataImportHelpers.GetMethodTokensByName(metadataImport, this.Token, methodName, out var methodTokens))
                    return null;

                // A name that is overloaded or absent gives null; no overload is chosen.
                if (methodTokens.Length != 1)
                    return null;

                return DeclaringModule.GetMethodDef(methodTokens[0]);
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }

        public IReflectedField FindField(string name)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                    return null;

                if (!MetadataImportHelpers.GetFieldByName(metadataImport, this.Token, name, out var fieldToken))
                {
                    // Not declared here, so the search recurses up the base chain. The recursion
                    // stops with null once a base type cannot be resolved in this module.
                    return BaseType?.FindField(name);
                }

                return DeclaringModule.GetFieldDef(fieldToken);
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }

        static IReflectedType GetDeclaringType(ReflectedType type)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = type.DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                    return null;

                // A top-level type fails GetNestedClassProps, so its DeclaringType is null.
                if (!MetadataImportHelpers.GetNestedMemberParentTypeToken(metadataImport, type.Token, out var declaringTypeRef))
                    return null;

                return type.DeclaringModule.GetTypeDef(declaringTypeRef);
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }

        static IReflectedType GetBaseType(ReflectedType type)
        {
            IMetadataImport metadataImport = null;
            try
            {
                metadataImport = type.DeclaringModule.GetMetadataImport();
                if (metadataImport == null)
                    return null;

                if (!MetadataImportHelpers.GetBaseTypeToken(metadataImport, type.Token, out var baseTypeRef))
                    return null;

                // A base defined in another assembly arrives as a TypeRef and is not followed; it
                // gives null.
                if (MetadataTokenHelper.IsTypeDef(baseTypeRef))
                {
                    return type.DeclaringModule.GetTypeDef(baseTypeRef);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                if (metadataImport != null && Marshal.IsComObject(metadataImport))
                    Marshal.ReleaseComObject(metadataImport);
            }
        }

        public override string ToString()
        {
            // The token is written in hexadecimal.
            return $"[Name=\"{Name}\"; Module=\"{DeclaringModule.Name}\"; Token={this.Token:x}]";
        }
    }
}
