/*
 * Reads module references and int-valued custom attribute arguments through IMetadataImport. Both
 * enumerating methods pull tokens in batches of 16 into a pinned array and keep the enumerator
 * handle between calls, so each call continues where the last stopped. An attribute value is the 4
 * bytes after the blob's 2-byte prolog, so only blobs of at least 6 bytes are read.
 * GetMultipleAttributeArgumentInt keeps an attribute only when GetAttributeTypeName resolves its
 * constructor to the requested type name.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using System;
using System.Collections.Generic;
using System.Text;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    // The pieces of 093's partial MetadataImportHelpers that no part holds, written from their callers (GetAttributeToken;
    // ReflectedMethod: the weaver's int-argument attributes).
    public static partial class MetadataImportHelpers
    {
        /// <summary>
        /// The module references of a module's metadata (the resolution scopes in which <c>GetAttributeToken</c> looks
        /// for an attribute's type reference).
        /// </summary>
        private static unsafe int[] GetModuleRefTokens( IMetadataImport metadataImport )
        {
            uint hEnum = 0;
            var moduleRefs = new uint[16];
            var resultList = new List<int>();
            fixed ( uint* ptrModuleRefs = moduleRefs )
            {
                while ( true )
                {
                    var hr = metadataImport.EnumModuleRefs( ref hEnum, ptrModuleRefs, (uint) moduleRefs.Length, out uint count );
                    // A nonzero result, such as S_FALSE once the enumeration is exhausted, or an
                    // empty batch ends the loop; the tokens read so far are returned.
                    if ( hr != 0 || count == 0 )
                        break;

                    for ( int i = 0; i < count; i++ )
                    {
                        resultList.Add( (int) moduleRefs[i] );
                    }
                }
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// The first (<c>int</c>) argument of an attribute of a member, read from the attribute's blob (prolog, then the argument).
        /// </summary>
        public static unsafe bool GetAttributeArgumentInt( IMetadataImport metadataImport, int token, string attributeName, out int value )
        {
            var hr = metadataImport.GetCustomAttributeByName( (uint) token, attributeName, out void* ppData, out int pcbData );
            // A nonzero hr means no such attribute or a failed call; 6 bytes is the 2-byte prolog
            // plus a 4-byte int.
            if ( hr == 0 && (IntPtr) ppData != IntPtr.Zero && pcbData >= 6 )
            {
                // The int is read in place at offset 2: blob 01 00 2A 00 00 00 gives 42 on a
                // little-endian host.
                value = *(int*) ((byte*) ppData + 2);
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// The first (<c>int</c>) argument of every instance of an attribute on a member.
        /// </summary>
        public static unsafe bool GetMultipleAttributeArgumentInt( IMetadataImport metadataImport, int token, string attributeName, out int[] values )
        {
            uint hEnum = 0;
            var attributes = new uint[16];
            var resultList = new List<int>();
            fixed ( uint* ptrAttributes = attributes )
            {
                while ( true )
                {
                    // A type filter of 0 enumerates every attribute on the token; the name check
                    // below does the filtering.
                    var hr = metadataImport.EnumCustomAttributes( ref hEnum, (uint) token, 0, ptrAttributes, (uint) attributes.Length, out uint count );
                    if ( hr != 0 || count == 0 )
                        break;

                    for ( int i = 0; i < count; i++ )
                    {
                        // Attributes whose properties can't be read, whose blob is too short for
                        // an int, or whose type name differs by ordinal comparison are skipped
                        // rather than failing the call.
                        if ( metadataImport.GetCustomAttributeProps( attributes[i], out _, out uint constructorToken, out void* pBlob, out uint blobSize ) != 0
                             || blobSize < 6 || !GetAttributeTypeName( metadataImport, (int) constructorToken, out var typeName ) || typeName != attributeName )
                            continue;

                        resultList.Add( *(int*) ((byte*) pBlob + 2) );
                    }
                }
            }

            values = resultList.ToArray();
            return values.Length > 0;
        }

        private static unsafe bool GetAttributeTypeName( IMetadataImport metadataImport, int constructorToken, out string typeName )
        {
            int typeToken;
            // A top byte of 0x0A marks a MemberRef token, whose parent is read directly; other
            // tokens go through GetMemberParentTypeToken.
            if ( (constructorToken & 0xFF00_0000) == 0x0A00_0000 )
            {
                if ( metadataImport.GetMemberRefProps( (uint) constructorToken, out uint parentToken, null, 0, out _, out _, out _ ) != 0 )
                {
                    typeName = null;
                    return false;
                }

                typeToken = (int) parentToken;
            }
            else if ( !GetMemberParentTypeToken( metadataImport, constructorToken, out typeToken ) )
            {
                typeName = null;
                return false;
            }

            // A TypeDef parent yields its full name; any other parent is read as a TypeRef into a
            // 1024-character buffer.
            if ( MetadataTokenHelper.IsTypeDef( typeToken ) )
            {
                return GetTypeFullName( metadataImport, typeToken, out typeName );
            }

            var name = new StringBuilder( 1024 );
            if ( metadataImport.GetTypeRefProps( (uint) typeToken, out _, name, (uint) name.Capacity, out _ ) != 0 )
            {
                typeName = null;
                return false;
            }

            typeName = name.ToString();
            return true;
        }
    }
}
