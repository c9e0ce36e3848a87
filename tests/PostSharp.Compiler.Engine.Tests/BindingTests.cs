using System;
using System.IO;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    public class BindingTests
    {
        public BindingTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        // The domain binds the facades that a library built for .NET Standard or .NET Core references (netstandard,
        // System.Runtime of any version) to the framework's assemblies of the same public key token; another token stays.
        [Fact]
        public void DomainBindsFacadesToTheFrameworkAssemblies()
        {
            using Domain domain = new Domain();
            string facades = Path.Combine( Path.GetDirectoryName( typeof(object).Assembly.Location ), "Facades" );
            Version frameworkRuntime = AssemblyName.GetAssemblyName( Path.Combine( facades, "System.Runtime.dll" ) ).Version;

            IAssemblyName runtime = domain.AssemblyMapper.ResolveAssembly(
                AssemblyNameWrapper.GetWrapper( "System.Runtime, Version=4.2.2.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", BindingContext.Reference ) );
            Assert.Equal( ( frameworkRuntime, BindingContext.Reference ), ( runtime.Version, runtime.BindingContext ) );

            AssemblyEnvelope netStandard = domain.GetAssembly(
                AssemblyNameWrapper.GetWrapper( "netstandard, Version=2.0.0.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51", BindingContext.Reference ) );
            Assert.Equal( Path.Combine( facades, "netstandard.dll" ), netStandard.Location );

            IAssemblyName other = AssemblyNameWrapper.GetWrapper( "System.Runtime, Version=9.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef" );
            Assert.Same( other, domain.AssemblyMapper.ResolveAssembly( other ) );
        }
    }
}
