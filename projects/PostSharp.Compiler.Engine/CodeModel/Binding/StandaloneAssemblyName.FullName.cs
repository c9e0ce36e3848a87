using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel
{
    public partial class StandaloneAssemblyName
    {
        /// <summary>
        /// Gets the display name (the runtime library's <see cref="PostSharp.Reflection.IAssemblyName"/> asks for it).
        /// </summary>
        public string FullName => this.GetFullName();
    }
}
