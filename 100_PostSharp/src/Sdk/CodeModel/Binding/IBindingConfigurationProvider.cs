using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Defines an object that knows the binding configuration of a project.
    /// </summary>
    public interface IBindingConfigurationProvider
    {
        /// <summary>
        /// Applies this provider's binding configuration to the given project.
        /// </summary>
        void ConfigureBinding( Project project );
    }
}
