using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// The binding context of the assemblies that the build loads into the running CLR (plug-ins, aspect libraries):
    /// names are resolved by the running framework's mapper and their files found by a <see cref="RuntimeAssemblyLocator"/>.
    /// </summary>
    public sealed class RuntimeBindingContext
    {
        internal RuntimeBindingContext( Domain domain )
        {
            this.AssemblyMapper = new AssemblyMapper( BindingContextConfiguration.CreateForFramework( BindingContext.RunTime ) );
            this.AssemblyLocator = new RuntimeAssemblyLocator( domain );
        }

        public BindingContext BindingContext => BindingContext.RunTime;

        public AssemblyMapper AssemblyMapper { get; }

        public AssemblyLocator AssemblyLocator { get; }
    }
}
