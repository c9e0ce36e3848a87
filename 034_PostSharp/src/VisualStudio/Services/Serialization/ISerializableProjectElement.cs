/*
 * Project element with a mapped type name, mapped assembly name and a deleted flag.
 */
namespace PostSharp.VisualStudio.Services.Serialization;

internal interface ISerializableProjectElement
{
    string MappedTypeName { get; }

    string MappedAssemblyName { get; }

    bool IsDeleted { get; }
}
