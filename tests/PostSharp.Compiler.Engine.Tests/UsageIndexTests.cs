using System;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The method-usage index, read from this assembly's method bodies, gives the method that holds a lambda and a
    // local function (what the message formatter and the compiler adapter ask it for).
    public class UsageIndexTests
    {
        public UsageIndexTests()
        {
            // The declarations need the licence manager that the host starts first.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        private static int Caller()
        {
            Func<int> lambda = () => 42;
            return lambda() + Local();

            static int Local() => 1;
        }

        [Fact]
        public void LambdaAndLocalFunctionAreUsedByTheirContainingMethod()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(UsageIndexTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration type = (TypeDefDeclaration) module.FindType( typeof(UsageIndexTests) );
            MethodDefDeclaration caller = type.Methods.GetOneByName( nameof(Caller) );
            MethodDefDeclaration lambda = type.Types.Cast<TypeDefDeclaration>().SelectMany( t => t.Methods.Cast<MethodDefDeclaration>() ).Single( m => m.Name.StartsWith( "<Caller>b__" ) );
            MethodDefDeclaration local = type.Methods.Cast<MethodDefDeclaration>().Single( m => m.Name.StartsWith( "<Caller>g__Local" ) );

            IIndexMethodUsageService index = new IndexMethodUsageServiceImpl();

            Assert.Equal( new[] { caller }, index.GetUsedBy( lambda ) );
            Assert.Equal( new[] { caller }, index.GetUsedBy( local ) );
            Assert.Empty( index.GetUsedBy( caller ) );

            MethodUsageInfo localUse = index.GetUsesWithInfo( caller ).Single( u => u.UsedDeclaration == local );
            Assert.Equal( IndexUsagesInstructions.Call, localUse.Instructions );
            Assert.Equal( IndexUsagesInstructions.Other, index.GetUsesWithInfo( caller ).Single( u => u.UsedDeclaration == lambda ).Instructions );
        }
    }
}
