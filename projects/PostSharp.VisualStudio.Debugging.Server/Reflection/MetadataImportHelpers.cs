using Microsoft.VisualStudio.Debugger.Clr;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    // The piece of 093's partial MetadataImportHelpers that no part holds, written from its caller (GetAttributeToken).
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
    }
}
