/*
 * Reads CLR metadata through IMetadataImport and turns each HRESULT into a bool with out values,
 * where 0 (S_OK) means success. The attribute readers parse raw custom-attribute blobs using the
 * ECMA-335 layout: a two-byte prolog, then the fixed constructor arguments. Base types given as
 * generic instantiations are resolved by decoding the TypeSpec signature down to a TypeDef or
 * TypeRef token. Full type names are built by walking outward through enclosing types and joining
 * the names with '+'.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    public static partial class MetadataImportHelpers
    {
        /// <summary>
        /// ECMA-335 signature element type codes: GENERICINST opens a generic instantiation and
        /// CLASS marks it as a reference type.
        /// </summary>
        private const byte ElementTypeGenericInst = 0x15;
        private const byte ElementTypeClass = 0x12;

        /// <summary>
        /// True only when the lookup returns S_OK with a non-null blob; any other HRESULT, such as
        /// S_FALSE for a missing attribute, gives false.
        /// </summary>
        public static unsafe bool IsAttributeDefined(IMetadataImport metadataImport, int token, string attributeName)
        {
            void* ppData;
            int pcbData;
            var hr = metadataImport.GetCustomAttributeByName((uint)token, attributeName, out ppData, out pcbData);
            if (hr == 0 && (IntPtr)ppData != IntPtr.Zero) return true;
            return false;
        }

        /// <summary>
        /// Expects a blob for a constructor taking (int, int[]). Bytes 0-1 are the prolog, 2-5 hold
        /// the int, 6-9 hold the array length, and element i sits at 10 + 4*i. For example, a
        /// length of 3 puts the elements at offsets 10, 14 and 18. The values are read with native
        /// pointer casts, so byte order follows the host.
        /// </summary>
        public static unsafe bool GetAttributeArgumentIntIntArray(IMetadataImport metadataImport, int token, string attributeName, out int value, out int[] arrayValues)
        {
            void* ppData;
            int pcbData;
            var hr = metadataImport.GetCustomAttributeByName((uint)token, attributeName, out ppData, out pcbData);
            if (hr == 0 && (IntPtr)ppData != IntPtr.Zero && pcbData >= 10)
            {
                byte* pData = (byte*)ppData;
                value = *(int*)(pData + 2);
                int arrayLength = *(int*)(pData + 6);
                arrayValues = new int[arrayLength];
                for (int i = 0; i < arrayLength; i++)
                    arrayValues[i] = *(int*)(pData + 10 + (i * 4));
                return true;
            }
            value = 0;
            arrayValues = null;
            return false;
        }

        /// <summary>
        /// Reads a single string argument: after the two-byte prolog comes a SerString, which is a
        /// compressed length followed by that many UTF-8 bytes.
        /// </summary>
        public static unsafe bool GetAttributeArgumentString(IMetadataImport metadataImport, int token, string attributeName, out string value)
        {
            void* ppData;
            int pcbData;
            var hr = metadataImport.GetCustomAttributeByName((uint)token, attributeName, out ppData, out pcbData);
            if (hr == 0 && (IntPtr)ppData != IntPtr.Zero)
            {
                byte* pData = (byte*)ppData;
                if (pcbData >= 4)
                {
                    byte* pSize = pData + 2;
                    int sizeLength = 0;
                    byte b1 = *pSize;
                    uint nameLength = 0;
                    // A length byte of 0xFF encodes a null string; this counts as success with a
                    // null value.
                    if (b1 == 0xff)
                    {
                        value = null;
                        return true;
                    }
                    else if ((b1 & 0b10000000) == 0)
                    {
                        // High bit clear: a one-byte length from 0 to 127.
                        sizeLength = 1;
                        nameLength = b1;
                    }
                    else if ((b1 & 0b11000000) == 0b10000000)
                    {
                        // Prefix 10: a 14-bit length in two bytes; for example 0x85 0x10 gives
                        // (0x05 << 8) | 0x10 = 1296.
                        sizeLength = 2;
                        nameLength = (uint)(((uint)(b1 & 0b00111111) << 8) | pSize[1]);
                    }
                    else if ((b1 & 0b11100000) == 0b11000000)
                    {
                        // Prefix 110: a 29-bit length in four bytes, big-endian.
                        sizeLength = 4;
                        nameLength = (uint)(
                            ((uint)(b1 & 0b00011111) << 24) |
                            (((uint)(pSize[1])) << 16) |
                            (((uint)(pSize[2])) << 8) |
                            ((uint)(pSize[3])));
                    }

                    // A first byte with prefix 111, other than 0xFF, leaves sizeLength at 0, so
                    // the method falls through to return false.
                    if (sizeLength > 0)
                    {
                        byte[] nameBuffer = new byte[nameLength];
                        if (pcbData >= 4 + nameLength)
                        {
                            Marshal.Copy((IntPtr)(pSize + sizeLength), nameBuffer, 0, (int)nameLength);
                            // The attribute blob stores strings as UTF-8, not UTF-16.
                            value = Encoding.UTF8.GetString(nameBuffer);
                            return true;
                        }
                    }
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Tries each token from GetModuleRefTokens as the resolution scope for a TypeRef with the
        /// given name and returns the first match. Returns null if the list is null or no scope
        /// matches.
        /// </summary>
        public static int? GetAttributeToken(IMetadataImport metadataImport, string attributeName)
        {
            var moduleRefTokens = GetModuleRefTokens(metadataImport);
            if (moduleRefTokens != null)
            {
                foreach (var moduleRefToken in moduleRefTokens)
                {
                    uint attributeToken;
                    if (metadataImport.FindTypeRef((uint)moduleRefToken, attributeName, out attributeToken) == 0)
                    {
                        return (int)attributeToken;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Passes an empty name buffer of capacity 0, because only ptkClass, the member's parent
        /// type token, is needed.
        /// </summary>
        public static unsafe bool GetMemberParentTypeToken(IMetadataImport metadataImport, int memberToken, out int parentTypeToken)
        {
            var hr = metadataImport.GetMemberProps(
                (uint)memberToken,
                out uint ptkClass,
                new StringBuilder(),
                0,
                out uint _,
                out uint _,
                out void* _,
                out uint _,
                out uint _,
                out uint _,
                out uint _,
                out void* _,
                out uint _
            );
            if (hr == 0)
            {
                parentTypeToken = (int)ptkClass;
                return true;
            }
            else
            {
                parentTypeToken = 0;
                return false;
            }
        }

        /// <summary>
        /// GetNestedClassProps fails for a type that is not nested, so false here means a top-level
        /// type or a bad token.
        /// </summary>
        public static bool GetNestedMemberParentTypeToken(IMetadataImport metadataImport, int nestedTypeToken, out int parentTypeToken)
        {
            var hr = metadataImport.GetNestedClassProps((uint)nestedTypeToken, out var ptkEnclosingClass);
            if (hr == 0)
            {
                parentTypeToken = (int)ptkEnclosingClass;
                return true;
            }
            else
            {
                parentTypeToken = 0;
                return false;
            }
        }

        /// <summary>
        /// Reads matching method tokens in batches of 16 into a pinned array, keeping hEnum across
        /// calls so each call continues the enumeration. For example, 20 methods with the name
        /// arrive as 16, then 4, then a call that returns zero tokens and ends the loop. Always
        /// returns true; when nothing matches, the array is empty.
        /// </summary>
        public static unsafe bool GetMethodTokensByName(IMetadataImport metadataImport, int typeToken, string methodName, out int[] methodTokens)
        {
            uint hEnum = 0;
            var methodDefs = new uint[16];
            var resultList = new List<int>();
            fixed (uint* ptrMethodDefs = methodDefs)
            {
                while (true)
                {
                    var hr = metadataImport.EnumMethodsWithName(
                        ref hEnum,
                        (uint)typeToken,
                        methodName,
                        ptrMethodDefs,
                        (uint)methodDefs.Length,
                        out uint pcTokens
                    );
                    if (hr != 0 || pcTokens == 0)
                        break;

                    for (int i = 0; i < pcTokens; i++)
                    {
                        resultList.Add((int)methodDefs[i]);
                    }
                }
            }
            methodTokens = resultList.ToArray();
            return true;
        }

        /// <summary>
        /// The type token is passed as the enclosing class, so this finds a type nested directly
        /// inside it.
        /// </summary>
        public static bool GetNestedTypeTokenByName(IMetadataImport metadataImport, int typeToken, string nestedTypeName, out int nestedTypeToken)
        {
            var hr = metadataImport.FindTypeDefByName(nestedTypeName, (uint)typeToken, out uint ptkNestedType);
            if (hr != 0)
            {
                nestedTypeToken = 0;
                return false;
            }
            nestedTypeToken = (int)ptkNestedType;
            return true;
        }

        /// <summary>
        /// Takes the part after the last '+' if there is one, otherwise after the last '.'. So
        /// "A.B+C" gives "C" and "A.B" gives "B", while a name with neither separator, such as "C",
        /// gives null.
        /// </summary>
        public static string GetTypeNameFromTypeFullName(string typeFullName)
        {
            int nestedSeparatorPosition = typeFullName.LastIndexOf('+');
            if (nestedSeparatorPosition >= 0)
                return typeFullName.Substring(nestedSeparatorPosition + 1);

            int nameSeparatorPosition = typeFullName.LastIndexOf('.');
            if (nameSeparatorPosition >= 0)
                return typeFullName.Substring(nameSeparatorPosition + 1);

            return null;
        }

        public static unsafe bool GetFieldByName(IMetadataImport metadataImport, int typeToken, string name, out int fieldToken)
        {
            // No signature is supplied, so the lookup is by name within the given type only.
            var hr = metadataImport.FindField((uint)typeToken, name, null, 0, out uint fieldDefToken);
            if (hr != 0)
            {
                fieldToken = 0;
                return false;
            }
            else
            {
                fieldToken = (int)fieldDefToken;
                return true;
            }
        }

        /// <summary>
        /// Fails when the extends token is nil, as for System.Object and interfaces. The token
        /// returned may be a TypeDef or a TypeRef.
        /// </summary>
        public static bool GetBaseTypeToken(IMetadataImport metadataImport, int typeToken, out int baseTypeToken)
        {
            metadataImport.GetTypeDefProps(
                (uint)typeToken,
                new StringBuilder(0),
                0,
                out uint _,
                out uint _,
                out uint ptkExtends
            );
            if (ptkExtends == 0)
            {
                baseTypeToken = 0;
                return false;
            }

            // 0x1B in the top byte marks the TypeSpec table. A generic base such as List<int> is
            // replaced by the token of its generic type, and this repeats while the result is
            // still a TypeSpec.
            while ((ptkExtends & 0b0001_1011_0000_0000_0000_0000_0000_0000) == 0b0001_1011_0000_0000_0000_0000_0000_0000)
            {
                if (!GetTypeDefFromTypeSpec(metadataImport, ptkExtends, out ptkExtends))
                {
                    baseTypeToken = 0;
                    return false;
                }
            }

            baseTypeToken = (int)ptkExtends;
            return true;
        }


        /// <summary>
        /// Accepts only signatures that start with GENERICINST followed by CLASS. Any other shape,
        /// including a value-type instantiation or a truncated blob, gives false.
        /// </summary>
        private static unsafe bool GetTypeDefFromTypeSpec(IMetadataImport metadataImport, uint typeSpecToken, out uint typeDefOrRefToken)
        {
            var hr = metadataImport.GetTypeSpecFromToken(typeSpecToken, out byte* ppvSig, out int pcbSig);
            if (hr == 0)
            {
                Span<byte> sigData = new Span<byte>(ppvSig, pcbSig);
                // ReadByte returns null on an empty span, and null never equals either constant,
                // so a short signature fails here instead of throwing.
                if (ReadByte(ref sigData) == ElementTypeGenericInst
                    && ReadByte(ref sigData) == ElementTypeClass)
                {
                    uint? typeDefOrRefOrSpec = ReadCompressedInt32(ref sigData);
                    if (typeDefOrRefOrSpec != null)
                    {
                        uint result = DecodeTypeDefOrRefOrSpec(typeDefOrRefOrSpec.Value);
                        typeDefOrRefToken = result;
                        return true;
                    }
                }
            }
            typeDefOrRefToken = 0;
            return false;
        }

        /// <summary>
        /// Consumes one byte by slicing it off the caller's span.
        /// </summary>
        private static byte? ReadByte(ref Span<byte> data)
        {
            if (data.Length > 0)
            {
                byte result = data[0];
                data = data.Slice(1);
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes an ECMA-335 compressed unsigned integer and advances the span. Prefix 0 gives
        /// one byte (0-0x7F), prefix 10 gives two bytes, and prefix 110 gives four bytes. It
        /// returns null when the span is too short or the prefix is 111. For example, 0x81 0x02
        /// decodes as (0x01 &lt;&lt; 8) | 0x02 = 258.
        /// </summary>
        private static uint? ReadCompressedInt32(ref Span<byte> data)
        {
            if (data.Length == 0)
            {
                return null;
            }

            if ((data[0] & 0b1000_0000) == 0)
            {
                byte result = data[0];
                data = data.Slice(1);
                return result;
            }
            else if ((data[0] & 0b0100_0000) == 0 && data.Length >= 2)
            {
                int value = ((data[0] & 0b0011_1111) << 8) | data[1];
                data = data.Slice(2);
                return (uint)value;
            }
            else if ((data[0] & 0b0010_0000) == 0 && data.Length >= 4)
            {
                int value = ((data[0] & 0b0001_1111) << 24) |
                    (data[1] << 16) |
                    (data[2] << 8) |
                    data[3];
                data = data.Slice(4);
                return (uint)value;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// The low two bits select the table: 0 is TypeDef (0x02), 1 is TypeRef (0x01), and any
        /// other value is TypeSpec (0x1B). The remaining bits are the row. For example, 0x49 has
        /// tag 1 and row 0x12, giving token 0x01000012.
        /// </summary>
        private static uint DecodeTypeDefOrRefOrSpec(uint typeDefOrRefOrSpec)
        {
            uint encodedToken = typeDefOrRefOrSpec & 0b11;
            uint tokenId = typeDefOrRefOrSpec >> 2;
            int tokenType;
            switch (encodedToken)
            {
                case 0: tokenType = 0b0000_0010_0000_0000_0000_0000_0000_0000; break;
                case 1: tokenType = 0b0000_0001_0000_0000_0000_0000_0000_0000; break;
                default: tokenType = 0b0001_1011_0000_0000_0000_0000_0000_0000; break;
            }
            return tokenId | (uint)tokenType;
        }


        /// <summary>
        /// Builds the type's full name, then "." and the method name. All three lookups must
        /// succeed, so a method whose parent is not a TypeDef in this module yields false.
        /// </summary>
        public static bool GetMethodFullName(IMetadataImport metadataImport, int methodToken, out string methodFullName)
        {
            if (GetMethodName(metadataImport, methodToken, out string methodName)
                && GetMemberParentTypeToken(metadataImport, methodToken, out int parentTypeToken)
                && GetTypeFullName(metadataImport, parentTypeToken, out string typeName))
            {
                methodFullName = typeName + "." + methodName;
                return true;
            }
            else
            {
                methodFullName = null;
                return false;
            }
        }

        /// <summary>
        /// The method name is read into a 256-character buffer.
        /// </summary>
        public static unsafe bool GetMethodName(IMetadataImport metadataImport, int methodToken, out string methodName)
        {
            StringBuilder szMethod = new StringBuilder(256);
            var hr = metadataImport.GetMemberProps(
                (uint)methodToken,
                out uint _,
                szMethod,
                256,
                out uint _,
                out uint _,
                out void* _,
                out uint _,
                out uint _,
                out uint _,
                out uint _,
                out void* _,
                out uint _
            );
            if (hr != 0)
            {
                methodName = null;
                return false;
            }
            else
            {
                methodName = szMethod.ToString();
                return true;
            }
        }

        /// <summary>
        /// Returns the TypeDef's own name only, without any enclosing types.
        /// </summary>
        public static bool GetTypeName(IMetadataImport metadataImport, int typeToken, out string typeName)
        {
            StringBuilder szTypeDef = new StringBuilder(256);
            var hr = metadataImport.GetTypeDefProps(
                (uint)typeToken,
                szTypeDef,
                256,
                out uint _,
                out uint _,
                out uint _
            );
            if (hr != 0)
            {
                typeName = null;
                return false;
            }
            else
            {
                typeName = szTypeDef.ToString();
                return true;
            }
        }

        /// <summary>
        /// Walks from the type outward through its enclosing types, pushing each name on a stack,
        /// then pops them so the outermost comes first. For example, Inner nested in Ns.Outer
        /// pushes "Inner" and then "Ns.Outer", and the result is "Ns.Outer+Inner".
        /// </summary>
        public static bool GetTypeFullName(IMetadataImport metadataImport, int typeToken, out string typeName)
        {
            Stack<string> typeNameParts = new Stack<string>();
            uint currentTypeToken = (uint)typeToken;

            while (true)
            {
                StringBuilder szTypeDef = new StringBuilder(256);
                var hr = metadataImport.GetTypeDefProps(
                    currentTypeToken,
                    szTypeDef,
                    256,
                    out uint _,
                    out uint _,
                    out uint _
                );
                // If any type in the chain cannot be read, the whole call fails instead of
                // returning a partial name.
                if (hr != 0)
                {
                    typeName = null;
                    return false;
                }

                typeNameParts.Push(szTypeDef.ToString());

                hr = metadataImport.GetNestedClassProps(
                    currentTypeToken,
                    out uint ptkEnclostingClass);
                // GetNestedClassProps fails once the current type is top-level, which ends the
                // walk.
                if (hr != 0)
                    break;

                currentTypeToken = ptkEnclostingClass;
            }

            bool isFirst = true;
            StringBuilder result = new StringBuilder();
            while (typeNameParts.Count > 0)
            {
                if (isFirst)
                    isFirst = false;
                else
                    result.Append('+');


                result.Append(typeNameParts.Pop());
            }
            typeName = result.ToString();
            return true;
        }
    }
}
