using System;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // What the reader of 095 lacks on the 034 model: the parser's constructor (declared in no part), the unique id of a
    // declaration (095's model had it as a method of the declaration) and the time of the last symbol-file error
    // message, which the reader keeps among the user's settings.
    internal static partial class XmlSymbolFileParser
    {
        private static string GetUniqueId( DeclarationInfo declaration )
        {
            // A member's full name holds its type's name; a type or an assembly is named within its assembly.
            return declaration is MemberDeclarationInfo
                ? declaration.FullName
                : "[" + declaration.Assembly.FullName + "]" + declaration.FullName;
        }

        private partial class Impl
        {
            /// <summary>
            /// The highest version of the symbol-file schema that this reader knows (the elements it reads: Symbols,
            /// Evolution, Class, Instance, Target, JoinPoint and Annotation). A file of a later version is refused
            /// with a message asking to update the extension.
            /// </summary>
            private const int SupportedSchemaVersion = 1;

            public Impl( PsProjectTargetInfo project, string symbolFilePath, NameTable nameTable, CancellationToken cancellationToken )
                : base( nameTable )
            {
                this.Initialize( project );
                this.symbolFilePath = symbolFilePath;
                this.projectAssemblyName = Path.GetFileNameWithoutExtension( project.OutputPath ?? symbolFilePath );
                this.cancellationToken = cancellationToken;
                this.maximalSupportedSchemaVersion = SupportedSchemaVersion;
                this.ProjectInfo = new ProjectAspectInfo( project );
            }
        }

        /// <summary>
        /// When the reader last showed a symbol-file error, kept in the user's registry key of the product so that
        /// the message comes at most once in two hours, across IDE sessions.
        /// </summary>
        private static class UserSettings
        {
            private const string lastSymbolFileErrorTimeValueName = "LastSymbolFileErrorTime";

            public static DateTime GetCurrentDateTime() => DateTime.Now;

            public static DateTime LastSymbolFileErrorTime
            {
                get
                {
                    using ( var key = Registry.CurrentUser.OpenSubKey( PostSharp.Sdk.User.UserSettings.UserRegistryKeyName ) )
                    {
                        return key?.GetValue( lastSymbolFileErrorTimeValueName ) is string s && DateTime.TryParse( s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var value )
                            ? value
                            : DateTime.MinValue;
                    }
                }
                set
                {
                    using ( var key = Registry.CurrentUser.CreateSubKey( PostSharp.Sdk.User.UserSettings.UserRegistryKeyName ) )
                    {
                        key?.SetValue( lastSymbolFileErrorTimeValueName, value.ToString( "o", System.Globalization.CultureInfo.InvariantCulture ) );
                    }
                }
            }
        }
    }
}
