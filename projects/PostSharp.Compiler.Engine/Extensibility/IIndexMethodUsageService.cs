using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Index of the declarations that the method bodies of a module use: for a declaration, the methods whose
    /// instructions name it; for a method, what its instructions name. Registered as the task type
    /// "MethodUsageIndexService" (<see cref="IndexMethodUsageServiceImpl"/>).
    /// </summary>
    public interface IIndexMethodUsageService : IService
    {
        /// <summary>
        /// Gets the methods whose bodies use a declaration (a method, field or type, or a reference to one).
        /// </summary>
        ICollection<MethodDefDeclaration> GetUsedBy( MetadataDeclaration declaration );

        /// <summary>
        /// Gets what the body of a method uses, each with the kinds of instructions that use it.
        /// </summary>
        IEnumerable<MethodUsageInfo> GetUsesWithInfo( MethodDefDeclaration method );
    }
}
