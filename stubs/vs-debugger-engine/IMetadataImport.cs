// Stands in for IMetadataImport, the Windows metadata API's COM interface (cor.h) that the IDE debugger's engine hands
// out for a module (DkmClrModuleInstance.GetMetaDataImport), under the namespace the debugger extension (093) uses. The
// engine's interop is not served. A plain declaration: only the members 093 calls, with the parameters of their real
// COM signatures (HRESULT results; tokens as uint; HCORENUM as ref uint); not a COM import, the vtable order is not kept.
using System.Text;

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public unsafe interface IMetadataImport
    {
        int EnumModuleRefs( ref uint phEnum, uint* rModuleRefs, uint cmax, out uint pcModuleRefs );

        int EnumMethodsWithName( ref uint phEnum, uint cl, string szName, uint* rMethods, uint cMax, out uint pcTokens );

        int FindTypeDefByName( string szTypeDef, uint tkEnclosingClass, out uint ptd );

        int FindTypeRef( uint tkResolutionScope, string szName, out uint ptr );

        int FindField( uint td, string szName, byte* pvSigBlob, uint cbSigBlob, out uint pmb );

        int GetTypeDefProps( uint td, StringBuilder szTypeDef, uint cchTypeDef, out uint pchTypeDef, out uint pdwTypeDefFlags,
                             out uint ptkExtends );

        int GetNestedClassProps( uint tdNestedClass, out uint ptdEnclosingClass );

        int GetMemberProps( uint mb, out uint pClass, StringBuilder szMember, uint cchMember, out uint pchMember, out uint pdwAttr,
                            out void* ppvSigBlob, out uint pcbSigBlob, out uint pulCodeRVA, out uint pdwImplFlags,
                            out uint pdwCPlusTypeFlag, out void* ppValue, out uint pcchValue );

        int GetCustomAttributeByName( uint tkObj, string szName, out void* ppData, out int pcbData );

        int GetTypeSpecFromToken( uint typespec, out byte* ppvSig, out int pcbSig );

        int EnumCustomAttributes( ref uint phEnum, uint tk, uint tkType, uint* rCustomAttributes, uint cMax, out uint pcCustomAttributes );

        int GetCustomAttributeProps( uint cv, out uint ptkObj, out uint ptkType, out void* ppBlob, out uint pcbSize );

        int GetMemberRefProps( uint mr, out uint ptk, StringBuilder szMember, uint cchMember, out uint pchMember, out byte* ppvSigBlob,
                               out uint pbSig );

        int GetTypeRefProps( uint tr, out uint ptkResolutionScope, StringBuilder szName, uint cchName, out uint pchName );
    }
}
