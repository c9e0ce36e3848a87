/*
 * Derives a per-assembly identifier and builds names for the helper types and resources that
 * weaving generates. GetAssemblyId computes a 32-bit ID for a module once and caches it as a tag
 * on that module. The ID comes from the constructor argument of an AssemblyIdAttribute on the
 * assembly when one is present; otherwise it comes from the first four bytes of the MD5 hash of
 * the lower-cased module name. The name builders embed that ID in lower-case hex after a
 * "PostSharp.ImplementationDetails" prefix, and IsImplementationTypeName recognises any name that
 * starts with that prefix.
 */
using System;
using System.Globalization;
using PostSharp.Extensibility;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Utilities;
using TagId = PostSharp.Sdk.CodeModel.TagId;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    public static class ImplementationNameGenerator
    {
        /// <summary>
        /// Key under which each module's computed ID is cached, so later calls skip the attribute
        /// lookup and hashing.
        /// </summary>
        static readonly TagId tagId = TagId.Register( "C4F2ABD9-C0DE-4CCC-9542-BB9E7753EFFC" );

        public static uint GetAssemblyId( ModuleDeclaration module )
        {
            // A nullable is cached so that an absent tag can be told apart from a legitimate ID of
            // zero.
            uint? cachedValue = module.GetTag<uint?>( tagId );
            if ( cachedValue.HasValue )
                return cachedValue.Value;

            uint hash;

            // Take the UID from the AssemblyIdAttribute, if any, otherwise take the
            // MD5 checksum of the module name.
            CustomAttributeDeclaration assemblyIdAttribute = module.AssemblyManifest.CustomAttributes.GetOneByType(
                (IType) module.FindType( typeof(AssemblyIdAttribute) ) );

            if ( assemblyIdAttribute != null )
            {
                // Get the ID from the custom attribute.
                hash = (uint) (int) assemblyIdAttribute.ConstructorArguments[0].Value.GetRuntimeValue();
            }
            else
            {
                // Compute the checksum of the lower-case module name.
                // We cannot compute the checksum of the module bytes, because the result
                // would depend on the output of the weaving itself.

                using ( MD5Managed md5 = new MD5Managed() )
                {
                    byte[] hashBytes = md5.ComputeHash( System.Text.Encoding.UTF8.GetBytes( module.Name.ToLowerInvariant() ) );
                    // The first four hash bytes are folded big-endian: bytes 0x12, 0x34, 0x56,
                    // 0x78 give 0x12345678. Module names that differ only in case give the same
                    // ID.
                    hash = ( (uint) hashBytes[0] << 24 ) | ( (uint) hashBytes[1] << 16 ) | ( (uint) hashBytes[2] << 8 ) |
                           (uint) hashBytes[3];
                }
            }

            module.SetTag<uint?>( tagId, hash );
            return hash;
        }

        public static string GetImplementationTypeName(ModuleDeclaration module, string typeName)
        {
            string ns;
            string name;

            // For "Foo.Bar", ns is "Foo" and name is "Bar"; a name with no namespace leaves ns
            // null.
            TypeNameHelper.SplitNamespace(typeName, out ns, out name);

            // The trailing dot is added only when a namespace exists, so a bare name does not
            // produce a doubled dot.
            if (ns != null)
                ns += ".";
            else
                ns = "";

            // With ID 0x1a2b and "Foo.Bar", the pattern is
            // "PostSharp.ImplementationDetails._1a2b.Foo." plus the special name of "Bar" plus
            // "{0}". GetUniqueName derives the final type name from that pattern.
            return
                module.Types.GetUniqueName(
                    "PostSharp.ImplementationDetails._" + GetAssemblyId(module).ToString("x", CultureInfo.InvariantCulture) +
                    "." + ns +
                    DebuggerSpecialNames.GetDeclarationSpecialName(name, null, DebuggerSpecialDeclarationKind.Other) + "{0}");
        }


        public static string GetImplementationResourceName(ModuleDeclaration module, string resourceName)
        {
            // Resource names join the hex ID to the prefix with an underscore instead of a "._"
            // segment, and they are not passed through any uniqueness step.
            return "PostSharp.ImplementationDetails_" + GetAssemblyId(module).ToString("x", CultureInfo.InvariantCulture) + "." +
                   resourceName;
        }

        public static bool IsImplementationTypeName( string typeName )
        {
            // This ordinal prefix test also matches resource names built above, because
            // "PostSharp.ImplementationDetails_" begins with the same prefix.
            return typeName.StartsWith("PostSharp.ImplementationDetails", StringComparison.Ordinal);
        }
    }
}
