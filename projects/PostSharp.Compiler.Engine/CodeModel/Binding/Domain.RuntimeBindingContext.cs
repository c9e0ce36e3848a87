using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class Domain
    {
        private RuntimeBindingContext runtimeBindingContext;

        /// <summary>
        /// Gets the context in which the build binds the assemblies it loads into the running CLR.
        /// </summary>
        public RuntimeBindingContext RuntimeBindingContext => this.runtimeBindingContext ??= new RuntimeBindingContext( this );
    }
}
