/*
 * Records the distinct type definitions that own a set of declarations. AddIfAbsent resolves type
 * signatures to their definition, and members and parameters to their declaring type. It ignores
 * assembly manifests and throws AssertionFailedException for any other declaration kind.
 * Compiler-generated async or iterator state machines are replaced by their declaring type, so
 * they count as the type that contains them.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.Extensibility.Licensing;

internal sealed class TypeCounter
{
    private readonly ICompilerAdapterService compilerAdapter;
    private readonly HashSet<TypeDefDeclaration> types = new HashSet<TypeDefDeclaration>();

    internal TypeCounter(ICompilerAdapterService compilerAdapter)
    {
        this.compilerAdapter = compilerAdapter;
    }

    public TypeCounter(IProject project) : this(project.GetService<ICompilerAdapterService>(true))
    {
    }

    public int Count => this.types.Count;

    /// <summary>
    /// Types and TypeDefs expose the same set, typed differently.
    /// </summary>
    public IEnumerable<MetadataDeclaration> Types => this.types;
    public IEnumerable<TypeDefDeclaration> TypeDefs => this.types;

    public void AddIfAbsent(MetadataDeclaration declaration)
    {
        TypeDefDeclaration type;

        if (declaration is ITypeSignature)
        {
            type = ((ITypeSignature) declaration).GetTypeDefinition();
            if (type == null)
            {
                // A signature whose definition cannot be resolved is not counted.
                return;
            }
        }
        else if (declaration is IMember)
        {
            type = ((IMember) declaration).DeclaringType.GetTypeDefinition();
        }
        else if (declaration is ParameterDeclaration)
        {
            type = ((ParameterDeclaration) declaration).DeclaringMethod.DeclaringType;
        }
        else if (declaration is AssemblyManifestDeclaration)
        {
            return;
        }
        else
        {
            throw new AssertionFailedException();
        }

        if (this.compilerAdapter.IsAsyncStateMachineType(type) || this.compilerAdapter.IsIteratorStateMachineType(type))
        {
            // Moves up one level only; for example, an async state machine nested in class C is
            // counted as C.
            type = type.DeclaringType;
        }

        // The HashSet makes repeated adds of the same type a no-op.
        this.types.Add(type);
    }
}
