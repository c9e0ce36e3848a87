/*
 * Builds names for generated implementation types and resources, scoped to each module by a 32-bit
 * assembly id. The id comes from an AssemblyIdAttribute on the assembly manifest when one is
 * present, and otherwise from an MD5 hash of the lowercased module name. It is cached on the
 * module as a tag, so later calls skip both the lookup and the hashing.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    public static class ImplementationNameGenerator
    {
        private static readonly TagId assemblyIdTag = TagId.Register("C4F2ABD9-C0DE-4CCC-9542-BB9E7753EFFC");

        public static uint GetAssemblyId(ModuleDeclaration module)
        {
            object cached = module.GetTag(ImplementationNameGenerator.assemblyIdTag);
            if (cached != null)
            {
                return (uint)cached;
            }

            CustomAttributeDeclaration attribute = module.AssemblyManifest.CustomAttributes.GetOneByType(module.FindType(typeof(AssemblyIdAttribute)));
            uint id;
            if (attribute != null)
            {
                // The first constructor argument is read as an int and reinterpreted as a uint, so
                // negative values land in the upper half of the range.
                id = (uint)(int)attribute.ConstructorArguments[0].Value.GetRuntimeValue();

            }
            else
            {
                using (MD5Managed hasher = new MD5Managed())
                {
                    byte[] hash = hasher.ComputeHash(System.Text.Encoding.UTF8.GetBytes(module.Name.ToLowerInvariant()));
                    // The first four hash bytes are packed big-endian, with hash[0] becoming the
                    // most significant byte.
                    id = (uint)hash[0] << 24 | (uint)hash[1] << 16 | (uint)hash[2] << 8 | (uint)hash[3];
                }

            }

            module.SetTag(ImplementationNameGenerator.assemblyIdTag, id);
            return id;
        }

        public static string GetImplementationTypeName(ModuleDeclaration module, string typeName)
        {
            // The namespace prefix is the id in lowercase hex, so an id of 255 gives
            // "PostSharp.ImplementationDetails_ff.".
            return module.Types.GetUniqueName(String.Concat(String.Format("PostSharp.ImplementationDetails_{0:x}.", ImplementationNameGenerator.GetAssemblyId(module)), DebuggerSpecialNames.GetDeclarationSpecialName(typeName, null, DebuggerSpecialDeclarationKind.Other), "{0}"));
        }

        public static string GetImplementationResourceName(ModuleDeclaration module, string resourceName)
        {
            return String.Format("PostSharp.ImplementationDetails_{0:x}.{1}", ImplementationNameGenerator.GetAssemblyId(module), resourceName);
        }

        public static bool IsImplementationTypeName(string typeName)
        {
            // Matches any name with this prefix, whatever id follows it.
            return typeName.StartsWith("PostSharp.ImplementationDetails");
        }

    }
}
