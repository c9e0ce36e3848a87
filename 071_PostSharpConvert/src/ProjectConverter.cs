/*
 * Rewrites an MSBuild project file so that references to the listed assemblies use a fixed Include
 * string and, optionally, a HintPath into a directory given as a path relative to the project. A
 * static table maps old and new assembly names to a file path inside that directory, or to null
 * for references that are dropped. ProcessProject loads the XML and fixes each matching Reference.
 * When preparing for source control, it also makes sure there is an Import of PostSharp.targets
 * and a DontImportPostSharp property. Every edit is counted, and only a non-zero count makes it
 * copy the original to an unused backup name and save the document in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PostSharp.Convert
{
    class ProjectConverter
    {

        const string msbuildNamespace = @"http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// Mapping assembly names or references to new files. <c>null</c> means to remove the reference.
        /// </summary>
        static readonly Dictionary<string, string> assemblies;
        readonly TextWriter log;
        readonly string postsharpAbsoluteDirectory;

        /// <summary>
        /// XPath cannot match elements in a default namespace without a prefix, so every query uses
        /// "m:" bound to the MSBuild namespace.
        /// </summary>
        static readonly XmlNamespaceManager nsManager;

        /// <summary>
        /// Shared by the namespace manager and every XmlDocument created in ProcessProject, so the
        /// names in the queries and the documents come from one table.
        /// </summary>
        static readonly XmlNameTable nameTable = new NameTable();

        static ProjectConverter()
        {
            // Keys compare case-insensitively, so an Include of "postsharp.laos" still matches the
            // "PostSharp.Laos" entry; old and new names often map to the same target file.
            assemblies = new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase );

            assemblies.Add( "PostSharp", @"Reference Assemblies\.NET Framework 2.0\PostSharp.dll" );
            assemblies.Add( "PostSharp.Public", @"Reference Assemblies\.NET Framework 2.0\PostSharp.dll" );

            assemblies.Add( "PostSharp.Public.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.SL.dll" );
            assemblies.Add( "PostSharp.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.SL.dll" );

            assemblies.Add( "PostSharp.Public.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.CF.dll" );
            assemblies.Add( "PostSharp.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.CF.dll" );

            assemblies.Add( "PostSharp.Core", @"Diag\PostSharp.Sdk.dll" );
            assemblies.Add( "PostSharp.Sdk", @"Diag\PostSharp.Sdk.dll" );

            assemblies.Add( "PostSharp.Laos", @"Reference Assemblies\.NET Framework 2.0\PostSharp.Laos.dll" );
            assemblies.Add( "PostSharp.Laos.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.Laos.SL.dll" );
            assemblies.Add( "PostSharp.Laos.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.Laos.CF.dll" );


            // A null target makes ProcessProject delete the Reference element instead of rewriting
            // it.
            assemblies.Add( "PostSharp.Laos.Weaver", null );

            nsManager = new XmlNamespaceManager( nameTable );
            nsManager.AddNamespace( "m", msbuildNamespace );
        }

        /// <summary>
        /// When postsharpDir is null the absolute directory stays null, and ProcessProject then
        /// computes no relative directory.
        /// </summary>
        public ProjectConverter( string postsharpDir, TextWriter log )
        {
            this.log = log;

            if ( postsharpDir != null )
            {
                this.postsharpAbsoluteDirectory = Path.GetFullPath( postsharpDir );
            }
        }

        /// <summary>
        /// Returns true only when at least one change was made and the file was saved; false means
        /// the file was left untouched.
        /// </summary>
        public bool ProcessProject( string projectFileName, bool prepareForSourceControl )
        {
            string postsharpDir = null;

            if ( this.postsharpAbsoluteDirectory != null )
            {

                // The relative path is computed from the project file to the directory. For
                // example, C:\src\App\App.csproj and C:\tools\PostSharp give
                // "../../tools/PostSharp", which becomes "..\..\tools\PostSharp".
                postsharpDir = new Uri( projectFileName ).MakeRelativeUri( new Uri( this.postsharpAbsoluteDirectory ) ).ToString().Replace( '/', '\\' );
            }

            this.log.WriteLine();
            this.log.WriteLine( "Processing {0}.", projectFileName );

            var document = new XmlDocument( nameTable );
            // With no resolver, loading does not fetch any external resource the project XML
            // refers to.
            document.XmlResolver = null;
            document.Load( projectFileName );

            if ( document.DocumentElement.NamespaceURI != msbuildNamespace )
                throw new Exception( "The file is not an MSBuild project." );

            // Counts every edit; the reference list is copied with ToList because matching
            // elements may be removed from the document while looping.
            int modifications = 0;
            // Correct references
            foreach ( XmlElement reference in document.SelectNodes( "/m:Project/m:ItemGroup/m:Reference", nsManager ).Cast<XmlElement>().ToList() )
            {

                string include = reference.GetAttribute( "Include" );
                string name;

                // An Include containing a backslash is treated as a file path and reduced to its
                // file name. Otherwise it is parsed as an assembly display name, so
                // "PostSharp.Laos, Version=..., Culture=neutral" yields "PostSharp.Laos".
                if ( include.Contains( "\\" ) )
                    name = Path.GetFileNameWithoutExtension( include );
                else
                    name = new AssemblyName( include ).Name;

                if ( !assemblies.ContainsKey( name ) )
                    continue;

                string targetReference = assemblies[name];
                if ( targetReference == null )
                {
                    this.log.WriteLine( "{0}: removing reference {1}.", projectFileName, name );
                    reference.ParentNode.RemoveChild( reference );
                    modifications++;
                }
                else
                {
                    // The new Include uses the target file's name, e.g. "Reference
                    // Assemblies\Silverlight 3.0\PostSharp.SL.dll" gives "PostSharp.SL" followed
                    // by the fixed version and key suffix.
                    string nameInTargetReference = Path.GetFileNameWithoutExtension( targetReference );
                    string finalReference = targetReference;
                    string targetInclude = nameInTargetReference + @", Version=2.1.0.0, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7, processorArchitecture=MSIL";

                    // A case-insensitive comparison means an Include differing only in letter case
                    // is neither rewritten nor counted.
                    if ( !include.Equals( targetInclude, StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        this.log.WriteLine( "{0}: correcting Include for reference {1}.", projectFileName, name );
                        reference.SetAttribute( "Include", targetInclude );
                        modifications++;
                    }

                    if ( prepareForSourceControl )
                    {
                        // The HintPath joins the relative directory and the table path, e.g.
                        // "..\..\tools\PostSharp\Diag\PostSharp.Sdk.dll".
                        finalReference = Path.Combine( postsharpDir, finalReference );

                        XmlNodeList hintPaths = reference.GetElementsByTagName( "HintPath", msbuildNamespace );

                        // The exception ends processing before anything is saved, so the file on
                        // disk keeps all its earlier content.
                        if ( hintPaths.Count > 1 )
                            throw new Exception( "More than one HintPath." );

                        if ( hintPaths.Count == 0 )
                        {
                            this.log.WriteLine( "{0}: adding HintPath for reference {1}.", projectFileName, name );
                            XmlElement hintPath = document.CreateElement( "HintPath", msbuildNamespace );
                            hintPath.AppendChild( document.CreateTextNode( finalReference ) );
                            reference.AppendChild( hintPath );
                            modifications++;
                        }
                        else
                        {
                            XmlElement hintPath = (XmlElement)( hintPaths[0] );

                            if ( hintPath.InnerText == null || !hintPath.InnerText.Equals( finalReference, StringComparison.InvariantCultureIgnoreCase ) )
                            {
                                this.log.WriteLine( "{0}: fixing HintPath for reference {1}.", projectFileName, name );
                                // Clears the element's children and attributes before the new path
                                // text is added, so no old text remains beside it.
                                hintPath.RemoveAll();
                                hintPath.AppendChild( document.CreateTextNode( finalReference ) );
                                modifications++;
                            }
                        }
                    }
                }
            }

            if ( prepareForSourceControl )
            {
                // Search PostSharpIsAbsent
                bool postSharpIsAbsent = false;

                // Any DontImportPostSharp element whose trimmed text equals "True" in any letter
                // case, such as " true ", marks the property as already defined.
                foreach ( XmlElement postSharpIsAbsentElement in document.SelectNodes( "/m:Project/m:PropertyGroup/m:DontImportPostSharp", nsManager ) )
                {
                    if ( ( postSharpIsAbsentElement.InnerText ?? "" ).Trim().Equals( "True", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        postSharpIsAbsent = true;
                    }
                }

                // Import to PostSharp.targets
                XmlElement projectImport = null, languageImport = null;
                string postsharpTargetsPath = Path.Combine( postsharpDir, @"PostSharp.targets" );
                foreach ( XmlElement import in document.SelectNodes( "/m:Project/m:Import", nsManager ) )
                {
                    string importPath = import.GetAttribute( "Project" );
                    string importFileName = Path.GetFileName( importPath );

                    // Only the file name of each Import is matched, so PostSharp.targets is
                    // recognised wherever the old path pointed. Other imports are ignored.
                    switch ( importFileName.ToLowerInvariant() )
                    {
                        case "postsharp.targets":
                            projectImport = import;
                            // Each matching Import whose path differs from the computed one is
                            // rewritten. If there are several, projectImport ends up holding the
                            // last one.
                            if ( !postsharpTargetsPath.Equals( importPath, StringComparison.InvariantCultureIgnoreCase ) )
                            {
                                this.log.WriteLine( "{0}: fixing Import.", projectFileName );
                                import.SetAttribute( "Project", postsharpTargetsPath );
                                modifications++;
                            }
                            break;
                        case "microsoft.visualbasic.targets":
                        case "microsoft.csharp.targets":
                            languageImport = import;
                            break;
                    }

                }

                // Add import
                if ( projectImport == null )
                {
                    // Without an existing Import, a new one is appended as the last child of the
                    // Project element.
                    this.log.WriteLine( "{0}: adding an Import", projectFileName );
                    projectImport = document.CreateElement( "Import", msbuildNamespace );
                    projectImport.SetAttribute( "Project", postsharpTargetsPath );
                    document.DocumentElement.AppendChild( projectImport );
                    modifications++;
                }

                // Add property DontImportPostSharp
                if ( !postSharpIsAbsent )
                {
                    this.log.WriteLine( "{0}: defining property DontImportPostSharp", projectFileName );
                    XmlComment temporaryPropertyComment = document.CreateComment( @" Prevent PostSharp.targets to be automatically imported if PostSharp has been installed on the computer using the setup program. " );
                    XmlElement temporaryPropertyGroup = document.CreateElement( "PropertyGroup", msbuildNamespace );
                    XmlElement temporaryProperty = document.CreateElement( "DontImportPostSharp", msbuildNamespace );
                    temporaryPropertyGroup.AppendChild( temporaryProperty );
                    XmlText temporaryPropertyValue = document.CreateTextNode( "True" );
                    temporaryProperty.AppendChild( temporaryPropertyValue );

                    // The new group goes before the C# or Visual Basic targets import found above.
                    // When none was found, languageImport is null and InsertBefore appends the
                    // group at the end. The comment is then inserted just ahead of the group.
                    document.DocumentElement.InsertBefore( temporaryPropertyGroup, languageImport );
                    document.DocumentElement.InsertBefore( temporaryPropertyComment, temporaryPropertyGroup );

                    modifications++;
                }


            }

            if ( modifications > 0 )
            {
                this.log.WriteLine( "{0}: {1} change(s). Saving the file.", projectFileName, modifications );
                // The original is copied before saving. GetBackupFileName returns a name that does
                // not exist yet, so the copy never overwrites an earlier backup.
                File.Copy( projectFileName, GetBackupFileName( projectFileName ) );
                document.Save( projectFileName );
                return true;
            }
            else
            {
                return false;
            }
        }

        [SuppressMessage( "Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.String.Format(System.String,System.Object,System.Object)" )]
        static string GetBackupFileName( string file )
        {
            string name = file + ".bak";

            if ( !File.Exists( name ) )
                return name;

            int i = 1;
            // If App.csproj.bak and App.csproj.1.bak exist, the loop stops at App.csproj.2.bak and
            // returns it.
            while ( File.Exists( name = String.Format( @"{0}.{1}.bak", file, i ) ) )
                i++;

            return name;
        }


    }
}
