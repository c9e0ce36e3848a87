using System.IO;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// A task that outputs a file containing the map between regular stack frames and obfuscated stack frames.
    /// </summary>
    internal class StackFrameMapTask : PostObfuscationTask
    {
         private string y;
         private string z;

        [ConfigurableProperty( true )]
        public string ObfuscatedSearchPath
        {
            get { return this.y; }
            set { this.y = value; }
        }

        [ConfigurableProperty( true )]
        public string OutputFile
        {
            get { return this.z; }
            set { this.z = value; }
        }

        public override bool Execute()
        {
            if ( !base.Execute() ) return false;

            ModuleDeclaration module = this.Project.Module;

            System.Collections.Generic.IEnumerator<MetadataDeclaration> enumerator = module.GetDeclarationEnumerator(TokenType.MethodDef);

            Domain obfuscatedDomain = new Domain();
            obfuscatedDomain.AssemblyLocator.LocatingAssembly += this.AssemblyLocatorOnLocatingAssembly;

            // The file is opened in append mode with UTF-8, so successive runs accumulate in the
            // same file instead of overwriting it.
            using (StreamWriter writer = new StreamWriter( this.OutputFile, true, Encoding.UTF8))
            {
                writer.WriteLine("## {0}, {1}", module.FileName, System.DateTime.Now);
             
                while ( enumerator.MoveNext() )
                {
                    MethodDefDeclaration originalMethod = (MethodDefDeclaration) enumerator.Current;

                    MethodDefDeclaration obfuscatedMethod = (MethodDefDeclaration) this.FindObfuscatedMember( originalMethod,
                                                                                                             obfuscatedDomain );

                    if ( obfuscatedMethod == null )
                    {
                        MyMessageSource.Source.Write( originalMethod, SeverityType.Warning, "PSDF03", originalMethod );
                    }
                    else
                    {
                        // Each line reads "Type.Method(ParamType name, ...) : Type.Method(...)",
                        // with the original method on the left and the renamed one on the right.
                        WriteStackFrameSignature( originalMethod, writer );
                        writer.Write( " : " );
                        WriteStackFrameSignature( obfuscatedMethod, writer );
                        writer.WriteLine();
                    }
                }
            }

            return true;
        }


        private static void WriteStackFrameSignature( MethodDefDeclaration method, TextWriter writer )
        {
            writer.Write( method.DeclaringType.GetReflectionName() );
            writer.Write( "." );
            writer.Write( method.Name );
            writer.Write( "(" );

            foreach ( ParameterDeclaration parameter in method.Parameters )
            {
                // A comma goes before each parameter whose ordinal is above 0, giving "T1 a, T2
                // b".
                if ( parameter.Ordinal > 0 ) writer.Write( ", " );
                writer.Write( parameter.ParameterType.GetReflectionName( ReflectionNameOptions.IgnoreGenericTypeDefParameters ) );
                writer.Write( " " );
                writer.Write( parameter.Name );
            }

            writer.Write( ")" );
        }



        private void AssemblyLocatorOnLocatingAssembly( object sender, AssemblyLocateEventArgs assemblyLocateEventArgs )
        {
            string [] extensions = new[] {".dll", ".exe"};

            foreach ( string directory in ObfuscatedSearchPath.Split(new char[]{';'}, System.StringSplitOptions.RemoveEmptyEntries)) 
            {
                foreach( string extension in extensions)
                {
                    string location = System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), assemblyLocateEventArgs.AssemblyName.Name + extension);
                    if (System.IO.File.Exists(location))
                    {
                        assemblyLocateEventArgs.AssemblyLocation = location;
                        return;
                    }
                }
            }


        }
    }
}
