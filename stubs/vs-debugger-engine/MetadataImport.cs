// Stands in for the CLR's metadata reader of a loaded module (the COM object behind IMetadataImport that the IDE
// debugger's engine hands out through DkmClrModuleInstance.GetMetaDataImport), which is not served: the members of
// IMetadataImport that 093 calls, doing what cor.h documents, over System.Reflection.Metadata reading the module's
// file. Results are HRESULTs (S_OK, S_FALSE at the end of an enumeration or where an attribute is absent,
// CLDB_E_RECORD_NOTFOUND where a name or row is not found); blobs point into the image, which the reader keeps in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;

namespace Microsoft.VisualStudio.Debugger.Clr
{
    internal sealed unsafe class MetadataImport : IMetadataImport
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int CLDB_S_TRUNCATION = 0x00131106;
        private const int CLDB_E_RECORD_NOTFOUND = unchecked( (int) 0x80131130 );

        private readonly PEReader peReader;
        private readonly MetadataReader reader;
        private readonly Dictionary<uint, Queue<uint>> enumerations = new Dictionary<uint, Queue<uint>>();
        private uint lastEnumeration;

        /// <summary>
        /// Reads the module's file from disk, whereas the engine serves the metadata of the module
        /// as it is loaded in the debugged process.
        /// </summary>
        public MetadataImport( string path )
        {
            this.peReader = new PEReader( new MemoryStream( File.ReadAllBytes( path ) ), PEStreamOptions.PrefetchEntireImage );
            this.reader = this.peReader.GetMetadataReader();
        }

        public int EnumModuleRefs( ref uint phEnum, uint* rModuleRefs, uint cmax, out uint pcModuleRefs )
        {
            return this.Enumerate( ref phEnum, () => Tokens( TableIndex.ModuleRef, this.reader.GetTableRowCount( TableIndex.ModuleRef ) ),
                                   rModuleRefs, cmax, out pcModuleRefs );
        }

        public int EnumMethodsWithName( ref uint phEnum, uint cl, string szName, uint* rMethods, uint cMax, out uint pcTokens )
        {
            return this.Enumerate( ref phEnum, () =>
            {
                var tokens = new List<uint>();
                if ( this.TryGetHandle( cl, HandleKind.TypeDefinition, out var type ) )
                {
                    foreach ( var method in this.reader.GetTypeDefinition( (TypeDefinitionHandle) type ).GetMethods() )
                    {
                        if ( szName == null || this.reader.StringComparer.Equals( this.reader.GetMethodDefinition( method ).Name, szName ) )
                        {
                            tokens.Add( Token( method ) );
                        }
                    }
                }

                return tokens;
            }, rMethods, cMax, out pcTokens );
        }

        public int FindTypeDefByName( string szTypeDef, uint tkEnclosingClass, out uint ptd )
        {
            foreach ( var handle in this.reader.TypeDefinitions )
            {
                var type = this.reader.GetTypeDefinition( handle );
                var declaringType = type.GetDeclaringType();
                var enclosing = declaringType.IsNil ? 0 : Token( declaringType );
                // Only a TypeDef token can match the enclosing class here; the COM API also
                // accepts a TypeRef for tkEnclosingClass, which finds nothing in this stub.
                if ( enclosing == tkEnclosingClass && this.GetFullName( type.Namespace, type.Name ) == szTypeDef )
                {
                    ptd = Token( handle );
                    return S_OK;
                }
            }

            ptd = 0;
            return CLDB_E_RECORD_NOTFOUND;
        }

        public int FindTypeRef( uint tkResolutionScope, string szName, out uint ptr )
        {
            foreach ( var handle in this.reader.TypeReferences )
            {
                var typeRef = this.reader.GetTypeReference( handle );
                if ( Token( typeRef.ResolutionScope ) == tkResolutionScope && this.GetFullName( typeRef.Namespace, typeRef.Name ) == szName )
                {
                    ptr = Token( handle );
                    return S_OK;
                }
            }

            ptr = 0;
            return CLDB_E_RECORD_NOTFOUND;
        }

        public int FindField( uint td, string szName, byte* pvSigBlob, uint cbSigBlob, out uint pmb )
        {
            if ( this.TryGetHandle( td, HandleKind.TypeDefinition, out var type ) )
            {
                foreach ( var handle in this.reader.GetTypeDefinition( (TypeDefinitionHandle) type ).GetFields() )
                {
                    var field = this.reader.GetFieldDefinition( handle );
                    if ( this.reader.StringComparer.Equals( field.Name, szName )
                         && (pvSigBlob == null || this.BlobEquals( field.Signature, pvSigBlob, cbSigBlob )) )
                    {
                        pmb = Token( handle );
                        return S_OK;
                    }
                }
            }

            pmb = 0;
            return CLDB_E_RECORD_NOTFOUND;
        }

        public int GetTypeDefProps( uint td, StringBuilder szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags,
                                    out uint ptkExtends )
        {
            if ( !this.TryGetHandle( td, HandleKind.TypeDefinition, out var handle ) )
            {
                pchTypeDef = pdwTypeDefFlags = ptkExtends = 0;
                return CLDB_E_RECORD_NOTFOUND;
            }

            var type = this.reader.GetTypeDefinition( (TypeDefinitionHandle) handle );
            pdwTypeDefFlags = (uint) type.Attributes;
            ptkExtends = type.BaseType.IsNil ? 0 : Token( type.BaseType );
            return CopyName( this.GetFullName( type.Namespace, type.Name ), szTypeDef, cchTypeDef, out pchTypeDef );
        }

        public int GetNestedClassProps( uint tdNestedClass, out uint ptdEnclosingClass )
        {
            ptdEnclosingClass = 0;
            if ( !this.TryGetHandle( tdNestedClass, HandleKind.TypeDefinition, out var handle ) )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            var declaringType = this.reader.GetTypeDefinition( (TypeDefinitionHandle) handle ).GetDeclaringType();
            if ( declaringType.IsNil )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            ptdEnclosingClass = Token( declaringType );
            return S_OK;
        }

        public int GetMemberProps( uint mb, out uint pClass, StringBuilder szMember, uint cchMember, out uint pchMember, out uint pdwAttr,
                                   out void* ppvSigBlob, out uint pcbSigBlob, out uint pulCodeRVA, out uint pdwImplFlags,
                                   out uint pdwCPlusTypeFlag, out void* ppValue, out uint pcchValue )
        {
            pClass = pchMember = pdwAttr = pcbSigBlob = pulCodeRVA = pdwImplFlags = pdwCPlusTypeFlag = pcchValue = 0;
            ppvSigBlob = ppValue = null;

            if ( this.TryGetHandle( mb, HandleKind.MethodDefinition, out var handle ) )
            {
                var method = this.reader.GetMethodDefinition( (MethodDefinitionHandle) handle );
                pClass = Token( method.GetDeclaringType() );
                pdwAttr = (uint) method.Attributes;
                pulCodeRVA = (uint) method.RelativeVirtualAddress;
                pdwImplFlags = (uint) method.ImplAttributes;
                this.GetBlob( method.Signature, out ppvSigBlob, out pcbSigBlob );
                return CopyName( this.reader.GetString( method.Name ), szMember, cchMember, out pchMember );
            }

            if ( this.TryGetHandle( mb, HandleKind.FieldDefinition, out handle ) )
            {
                var field = this.reader.GetFieldDefinition( (FieldDefinitionHandle) handle );
                pClass = Token( field.GetDeclaringType() );
                pdwAttr = (uint) field.Attributes;
                this.GetBlob( field.Signature, out ppvSigBlob, out pcbSigBlob );
                var constant = field.GetDefaultValue();
                if ( !constant.IsNil )
                {
                    var value = this.reader.GetConstant( constant );
                    pdwCPlusTypeFlag = (uint) value.TypeCode;
                    this.GetBlob( value.Value, out ppValue, out var size );
                    pcchValue = value.TypeCode == ConstantTypeCode.String ? size / 2 : 0;
                }

                return CopyName( this.reader.GetString( field.Name ), szMember, cchMember, out pchMember );
            }

            return CLDB_E_RECORD_NOTFOUND;
        }

        public int GetCustomAttributeByName( uint tkObj, string szName, out void* ppData, out int pcbData )
        {
            foreach ( var handle in this.GetCustomAttributes( tkObj ) )
            {
                var attribute = this.reader.GetCustomAttribute( handle );
                if ( this.GetAttributeTypeName( attribute.Constructor ) == szName )
                {
                    this.GetBlob( attribute.Value, out ppData, out var size );
                    pcbData = (int) size;
                    return S_OK;
                }
            }

            ppData = null;
            pcbData = 0;
            return S_FALSE;
        }

        public int GetTypeSpecFromToken( uint typespec, out byte* ppvSig, out int pcbSig )
        {
            ppvSig = null;
            pcbSig = 0;
            if ( !this.TryGetHandle( typespec, HandleKind.TypeSpecification, out var handle ) )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            this.GetBlob( this.reader.GetTypeSpecification( (TypeSpecificationHandle) handle ).Signature, out var blob, out var size );
            ppvSig = (byte*) blob;
            pcbSig = (int) size;
            return S_OK;
        }

        public int EnumCustomAttributes( ref uint phEnum, uint tk, uint tkType, uint* rCustomAttributes, uint cMax, out uint pcCustomAttributes )
        {
            return this.Enumerate( ref phEnum, () =>
            {
                var tokens = new List<uint>();
                // A zero tk yields no attributes here, because token 0 names no row, whereas the
                // COM API enumerates every custom attribute of the module when tk is zero.
                foreach ( var handle in this.GetCustomAttributes( tk ) )
                {
                    if ( tkType == 0 || Token( this.reader.GetCustomAttribute( handle ).Constructor ) == tkType )
                    {
                        tokens.Add( Token( handle ) );
                    }
                }

                return tokens;
            }, rCustomAttributes, cMax, out pcCustomAttributes );
        }

        public int GetCustomAttributeProps( uint cv, out uint ptkObj, out uint ptkType, out void* ppBlob, out uint pcbSize )
        {
            ptkObj = ptkType = pcbSize = 0;
            ppBlob = null;
            if ( !this.TryGetHandle( cv, HandleKind.CustomAttribute, out var handle ) )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            var attribute = this.reader.GetCustomAttribute( (CustomAttributeHandle) handle );
            ptkObj = Token( attribute.Parent );
            ptkType = Token( attribute.Constructor );
            this.GetBlob( attribute.Value, out ppBlob, out pcbSize );
            return S_OK;
        }

        public int GetMemberRefProps( uint mr, out uint ptk, StringBuilder szMember, uint cchMember, out uint pchMember, out byte* ppvSigBlob,
                                      out uint pbSig )
        {
            ptk = pchMember = pbSig = 0;
            ppvSigBlob = null;
            if ( !this.TryGetHandle( mr, HandleKind.MemberReference, out var handle ) )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            var memberRef = this.reader.GetMemberReference( (MemberReferenceHandle) handle );
            ptk = Token( memberRef.Parent );
            this.GetBlob( memberRef.Signature, out var blob, out pbSig );
            ppvSigBlob = (byte*) blob;
            return CopyName( this.reader.GetString( memberRef.Name ), szMember, cchMember, out pchMember );
        }

        public int GetTypeRefProps( uint tr, out uint ptkResolutionScope, StringBuilder szName, uint cchName, out uint pchName )
        {
            ptkResolutionScope = pchName = 0;
            if ( !this.TryGetHandle( tr, HandleKind.TypeReference, out var handle ) )
            {
                return CLDB_E_RECORD_NOTFOUND;
            }

            var typeRef = this.reader.GetTypeReference( (TypeReferenceHandle) handle );
            ptkResolutionScope = Token( typeRef.ResolutionScope );
            return CopyName( this.GetFullName( typeRef.Namespace, typeRef.Name ), szName, cchName, out pchName );
        }

        // A HCORENUM: the first call (handle 0) lists the tokens and opens the enumeration; each call takes up to cMax of
        // them. The callers never close an enumeration (CloseEnum), so the reader forgets it once it is exhausted.
        private int Enumerate( ref uint phEnum, Func<IEnumerable<uint>> list, uint* tokens, uint cMax, out uint count )
        {
            if ( phEnum == 0 )
            {
                phEnum = ++this.lastEnumeration;
                this.enumerations[phEnum] = new Queue<uint>( list() );
            }

            count = 0;
            if ( this.enumerations.TryGetValue( phEnum, out var queue ) )
            {
                while ( count < cMax && queue.Count > 0 )
                {
                    tokens[count++] = queue.Dequeue();
                }

                if ( count == 0 )
                {
                    this.enumerations.Remove( phEnum );
                }
            }

            return count > 0 ? S_OK : S_FALSE;
        }

        private IEnumerable<CustomAttributeHandle> GetCustomAttributes( uint token )
        {
            return this.TryGetHandle( token, out var handle ) ? this.reader.GetCustomAttributes( handle ) : (IEnumerable<CustomAttributeHandle>) Array.Empty<CustomAttributeHandle>();
        }

        private string GetAttributeTypeName( EntityHandle constructor )
        {
            EntityHandle type;
            switch ( constructor.Kind )
            {
                case HandleKind.MethodDefinition:
                    type = this.reader.GetMethodDefinition( (MethodDefinitionHandle) constructor ).GetDeclaringType();
                    break;

                case HandleKind.MemberReference:
                    type = this.reader.GetMemberReference( (MemberReferenceHandle) constructor ).Parent;
                    break;

                default:
                    return null;
            }

            switch ( type.Kind )
            {
                case HandleKind.TypeDefinition:
                    var typeDef = this.reader.GetTypeDefinition( (TypeDefinitionHandle) type );
                    return this.GetFullName( typeDef.Namespace, typeDef.Name );

                case HandleKind.TypeReference:
                    var typeRef = this.reader.GetTypeReference( (TypeReferenceHandle) type );
                    return this.GetFullName( typeRef.Namespace, typeRef.Name );

                default:
                    return null;
            }
        }

        private bool TryGetHandle( uint token, HandleKind kind, out EntityHandle handle )
        {
            return this.TryGetHandle( token, out handle ) && handle.Kind == kind;
        }

        // The handle of a token that names an existing row of a table.
        private bool TryGetHandle( uint token, out EntityHandle handle )
        {
            handle = default;
            var row = (int) (token & 0x00FF_FFFF);
            if ( row == 0 || (token >> 24) > (uint) TableIndex.GenericParamConstraint
                 || row > this.reader.GetTableRowCount( (TableIndex) (token >> 24) ) )
            {
                return false;
            }

            handle = MetadataTokens.EntityHandle( (TableIndex) (token >> 24), row );
            return true;
        }

        private string GetFullName( StringHandle ns, StringHandle name )
        {
            return ns.IsNil || this.reader.GetString( ns ).Length == 0
                ? this.reader.GetString( name )
                : this.reader.GetString( ns ) + "." + this.reader.GetString( name );
        }

        private void GetBlob( BlobHandle handle, out void* blob, out uint size )
        {
            var blobReader = this.reader.GetBlobReader( handle );
            blob = blobReader.StartPointer;
            size = (uint) blobReader.Length;
        }

        private bool BlobEquals( BlobHandle handle, byte* data, uint size )
        {
            var blob = this.reader.GetBlobReader( handle );
            if ( blob.Length != size )
            {
                return false;
            }

            for ( var i = 0; i < size; i++ )
            {
                if ( blob.StartPointer[i] != data[i] )
                {
                    return false;
                }
            }

            return true;
        }

        // Copies a name into the caller's buffer (at most cch characters with the terminating null, as the COM API does);
        // pch receives the length the whole name needs.
        private static int CopyName( string name, StringBuilder buffer, uint cch, out uint pch )
        {
            pch = (uint) name.Length + 1;
            if ( buffer != null && cch > 0 )
            {
                buffer.Clear();
                buffer.Append( name, 0, (int) Math.Min( (uint) name.Length, cch - 1 ) );
            }

            return buffer != null && cch > 0 && cch < pch ? CLDB_S_TRUNCATION : S_OK;
        }

        private static IEnumerable<uint> Tokens( TableIndex table, int count )
        {
            for ( var row = 1; row <= count; row++ )
            {
                yield return (uint) MetadataTokens.GetToken( MetadataTokens.EntityHandle( table, row ) );
            }
        }

        private static uint Token( EntityHandle handle ) => handle.IsNil ? 0 : (uint) MetadataTokens.GetToken( handle );
    }
}
