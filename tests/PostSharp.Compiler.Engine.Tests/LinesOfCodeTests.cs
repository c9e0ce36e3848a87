/*
 * Loads this test assembly into a code-model domain and counts lines of code per type with the
 * counting task, using the nested Empty and WithLambda classes as subjects. A second test stores
 * one entry in a declaration directory and removes it again.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The lines of code per type (which the weaving symbols and the licence's line count read): a type counts one line,
    // a compiler-generated type (a lambda's closure) none of its own.
    public class LinesOfCodeTests
    {
        public LinesOfCodeTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        /// <summary>
        /// It has no members of its own, so its count is only the one line that every type counts.
        /// </summary>
        public class Empty
        {
        }

        /// <summary>
        /// The lambda's block body spans lines of its own. WithLambda must get a positive count,
        /// while each nested type holding the lambda must count zero.
        /// </summary>
        public class WithLambda
        {
            public static int Run( int x )
            {
                System.Func<int, int> twice = y =>
                {
                    int z = y * 2;
                    return z;
                };
                return twice( x ) + 1;
            }
        }

        [Fact]
        public void TypesCountTheirMethodsAndLambdas()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(LinesOfCodeTests).Assembly.Location ).ManifestModule;
            // The result is indexed by type declaration and holds each type's count.
            MetadataDeclarationDirectory<int> lines = CountLinesOfCodeTask.CountLinesOfCodePerType( module );

            Assert.Equal( 1, lines[(TypeDefDeclaration) module.FindType( typeof(Empty) )] );
            TypeDefDeclaration withLambda = (TypeDefDeclaration) module.FindType( typeof(WithLambda) );
            Assert.True( lines[withLambda] >= 1 );
            foreach ( TypeDefDeclaration closure in withLambda.Types )
                Assert.Equal( 0, lines[closure] );
            // Without this check, the loop above would pass with no nested type to look at.
            Assert.NotEmpty( withLambda.Types );
        }

        // The counter's store finds a removed declaration in the table it wrote it to.
        [Fact]
        public void DirectoryRemovesWhatItStored()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(LinesOfCodeTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration empty = (TypeDefDeclaration) module.FindType( typeof(Empty) );
            MetadataDeclarationDirectory<string> directory = new MetadataDeclarationDirectory<string>( module );

            directory[empty] = "x";

            Assert.True( directory.Remove( empty ) );
            Assert.False( directory.ContainsKey( empty ) );
        }
    }
}
