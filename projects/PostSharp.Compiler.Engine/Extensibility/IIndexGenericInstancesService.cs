using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Index of the generic instances of the generic declarations of a module: for a type, method or field definition,
    /// the references that name it in a generic instance (type specifications, member references on them, method
    /// specifications). Registered as the task type "IndexGenericInstances" (<see cref="IndexGenericInstancesTask"/>).
    /// </summary>
    public interface IIndexGenericInstancesService : IService
    {
        /// <summary>
        /// Gets the references that name a definition in a generic instance (none for a declaration that is no
        /// definition of the module or has no generic instance).
        /// </summary>
        IEnumerable<MetadataDeclaration> GetGenericInstances( MetadataDeclaration definition );
    }
}
