using System.IO;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.AddIn.PostObfuscation
{
    internal class RemapTask : PostObfuscationTask
    {
        private Domain originalDomain;
        private string t;

        /// <summary>
        /// Holds a list of directories separated by ';' or ','. Empty items are dropped, so
        /// "lib;;bin,ref" yields lib, bin and ref.
        /// </summary>
        [ConfigurableProperty( Required = true )]
        public string UnobfuscatedSearchPath
        {
            get { return this.t; }
            set { this.t = value; }
        }

        public override bool Execute()
        {
            ModuleDeclaration module = Project.Module;


            if ( !base.Execute() ) return false;

            
            this.originalDomain = new Domain();
            // The second domain resolves assemblies with the project domain's locator options but
            // searches the unprocessed directories.
            this.originalDomain.AssemblyLocator.DefaultOptions = this.Project.Domain.AssemblyLocator.DefaultOptions;
            this.originalDomain.AssemblyLocator.AddDirectories(
                this.UnobfuscatedSearchPath.Split(new char[]{';',','}, System.StringSplitOptions.RemoveEmptyEntries)
                 );

            // for all resources
            bool foundResource = false;
            // Only resources whose names start with "PostSharp.MemberNameTable" are rewritten. The
            // first one that cannot be decoded makes Execute return false, and later resources are
            // left as they are.
            foreach ( ManifestResourceDeclaration resource in module.AssemblyManifest.Resources )
            {
                // ignore resources that are not our resource
                if ( !resource.Name.StartsWith( "PostSharp.MemberNameTable" ) ) continue;

                if ( !this.TransformResource( resource ) )
                    return false;
                foundResource = true;
            }

            // A module without such a resource gets a PSDF05 warning, and the task still succeeds.
            if ( !foundResource )
            {
                MyMessageSource.Source.Write( this.Project.Module, SeverityType.Warning, "PSDF05" );
                return true;
            }

            // success
            return true;
        }


        /// <summary>
        /// Returns false only when DirectoryReader cannot decode the resource. Per-entry failures
        /// are reported and that index is skipped, so the resource is still replaced.
        /// </summary>
        private bool TransformResource( ManifestResourceDeclaration resource )
        {
            // Decode the directory content.
            System.Collections.Generic.List<DirectoryEntry> directoryEntries = DirectoryReader.GetEntries( resource );

            if ( directoryEntries == null ) return false;

            // ok, now recreate another directory with different tokens...
            DirectoryWriter writer = new DirectoryWriter( directoryEntries.Count );

            for ( int i = 0; i < directoryEntries.Count; i++ )
            {
                // The top byte of Hint gives the metadata token type, as in ECMA-335 tokens: a
                // hint of 0x06000012 masks to 0x06000000, the method definition table.
                DirectoryEntry entry = directoryEntries[i];

                // Find back the original member
                TokenType memberType = (TokenType) (entry.Hint & 0xFF000000u);
                string declaringType = entry.DeclaringType;
                
                // When the entry names an assembly, the type name becomes assembly-qualified, e.g.
                // "Ns.Widget, Lib".
                if (entry.DeclaringAssembly != null)
                declaringType = declaringType + ", " + entry.DeclaringAssembly;
                
                IMember originalMember = this.FindOriginalMember( memberType, declaringType, entry.Name, entry.Signature );

                // FindOriginalMember may already have written PSDF07 or PSDF02, so one missing
                // member can produce two errors.
                if ( originalMember == null )
                {
                    MyMessageSource.Source.Write( MessageLocation.Explicit( resource.Module.FileName ), SeverityType.Error, "PSDF08", memberType.ToString().ToLowerInvariant(), entry.Name, entry.Signature, declaringType );
                    continue;
                }

                // Find the obfuscated member
                IMember obfuscatedMember =
                    this.FindObfuscatedMember( originalMember, this.Project.Module.Domain );

                if ( obfuscatedMember == null )
                {
                    // A missing property or event is reported as stripped with a PSDF06 warning; a
                    // missing method or field is a PSDF03 error.
                    switch ( memberType )
                    {
                        case TokenType.Event:
                        case TokenType.Property:
                            MyMessageSource.Source.Write( originalMember, SeverityType.Warning, "PSDF06", memberType.ToString().ToLower(), originalMember );
                            continue;

                        default:
                            MyMessageSource.Source.Write( originalMember, SeverityType.Error, "PSDF03", originalMember );
                            continue;
                    }

                }

                // write the new token for this index
                MyMessageSource.Source.Write( originalMember, SeverityType.Info, "PSDF04", originalMember,
                                              obfuscatedMember, i );
                
                

                // The signature stays null for fields, events and parameterless members. This
                // matches FindOriginalMember, where a null signature selects a member with no
                // parameters.
                string signature = null;
                IMethodSignature methodSignature = obfuscatedMember as IMethodSignature;
                if ( methodSignature != null && methodSignature.ParameterCount > 0 )
                {
                    signature = obfuscatedMember.GetReflectionName( ReflectionNameOptions.SquareGenericBrackets );
                }

                writer.SetEntry( i, obfuscatedMember.Name, signature );
            }

            // The flushed stream becomes the resource content, and the delegate returns that same
            // stream instance on every call.
            Stream stream = writer.Flush();
            resource.ContentStreamProvider = delegate { return stream; };

            return true;
        }

        /// <summary>
        /// Searches the second domain by member kind: methods and properties by name plus
        /// signature, fields and events by name alone. It writes PSDF07 when the type is missing,
        /// or PSDF02 for any other token type, and then returns null.
        /// </summary>
        private IMember FindOriginalMember( TokenType tokenType, string type, string name, string signature )
        {
            TypeDefDeclaration declaringType = this.originalDomain.FindTypeDefinition( type, BindingOptions.Default );

            if ( declaringType == null )
            {
                MyMessageSource.Source.Write( this.Project.Module, SeverityType.Error, "PSDF07", type );
                return null;
            }

            switch ( tokenType )
            {
                case TokenType.MethodDef:

                    return declaringType.Methods.GetMethod( name, BindingOptions.Default,
                                                            delegate( IMethod m )
                                                                {
                                                                    // A null signature matches only a parameterless
                                                                    // overload. Otherwise the reflection name, with
                                                                    // square generic brackets, must equal the stored
                                                                    // signature exactly.
                                                                    if (signature == null && m.ParameterCount == 0)
                                                                        return true;

                                                                    return
                                                                        signature ==
                                                                        m.GetReflectionName( ReflectionNameOptions.SquareGenericBrackets );
                                                                } );

                case TokenType.FieldDef:
                    return declaringType.Fields.GetByName( name );

                case TokenType.Property:
                    return declaringType.Properties.GetProperty( name, 
                        delegate( PropertyDeclaration p )
                                                                     {
                                                                         if (signature == null && ((IMethodSignature) p).ParameterCount == 0)
                                                                             return true;
                                                                         return signature ==
                                                                                p.GetReflectionName( ReflectionNameOptions.SquareGenericBrackets );
                                                                     } );
                                                                    

                case TokenType.Event:
                    return declaringType.Events.GetByName( name );
            }

            MyMessageSource.Source.Write( this.Project.Module, SeverityType.Error, "PSDF02" );

            return null;
        }

    }
}
