using System;
using System.Xml;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// Reads the map files of Dotfuscator (<see cref="Obfuscator.Dotfuscator"/>): <c>dotfuscatorMap/mapping/module/type</c>
    /// elements with <c>name</c> (nested types after <c>/</c>), <c>newname</c> (absent when kept), and the lists
    /// <c>methodlist/method</c>, <c>fieldlist/field</c>, <c>propertylist/property</c>, <c>eventlist/event</c>, each with
    /// <c>signature</c>, <c>name</c> and <c>newname</c>.
    /// </summary>
    internal sealed class DotfuscatorObfuscator : IObfuscator
    {
        private readonly string mapFiles;

        public DotfuscatorObfuscator( string mapFiles )
        {
            this.mapFiles = mapFiles;
        }

        public ObfuscationMap CreateMap()
        {
            ObfuscationMap map = new ObfuscationMap();

            // Map files may be separated by ';' or ','; empty pieces are dropped and each path is
            // trimmed before loading.
            foreach ( string file in this.mapFiles.Split( new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                XmlDocument document = new XmlDocument();
                document.Load( file.Trim() );

                foreach ( XmlElement type in document.SelectNodes( "/dotfuscatorMap/mapping/module/type" ) )
                {
                    // Nested types use '/' in the map but '+' in reflection names, which the
                    // lookups use as keys: "Outer/Inner" becomes "Outer+Inner".
                    string typeName = GetChild( type, "name" ).Replace( '/', '+' );
                    map.AddType( typeName, GetChild( type, "newname" ) );

                    AddMembers( map, type, typeName, "methodlist/method", TokenType.MethodDef );
                    AddMembers( map, type, typeName, "fieldlist/field", TokenType.FieldDef );
                    AddMembers( map, type, typeName, "propertylist/property", TokenType.Property );
                    AddMembers( map, type, typeName, "eventlist/event", TokenType.Event );
                }
            }

            return map;
        }

        private static void AddMembers( ObfuscationMap map, XmlElement type, string typeName, string path, TokenType kind )
        {
            // The path is relative to the type element, so only that type's members are added.
            foreach ( XmlElement member in type.SelectNodes( path ) )
                map.AddMember( typeName, kind, GetChild( member, "name" ), GetChild( member, "signature" ), GetChild( member, "newname" ) );
        }

        private static string GetChild( XmlElement element, string name ) => ( element[name]?.InnerText )?.Trim();
    }
}
