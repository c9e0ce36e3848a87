using System.Diagnostics.CodeAnalysis;
using System.Text;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel;

internal sealed class ParameterRefPseudoDeclaration : IModuleElement, IWriteReflectionName
{
    private readonly MethodRefDeclaration declaringMethod;
    private readonly ParameterDeclaration parameter;
    private readonly ModuleDeclaration module;

    public ParameterRefPseudoDeclaration(
        ParameterDeclaration parameter, ModuleDeclaration module)
    {
        this.parameter = parameter;
        this.module = module;
        this.declaringMethod = (MethodRefDeclaration)this.parameter.DeclaringMethod.Translate(module);
    }

    public ModuleDeclaration Module
    {
        get { return this.module; }
    }

    public IAssembly DeclaringAssembly
    {
        get { return this.module.Assembly; }
    }

    public IModuleElement Translate(ModuleDeclaration targetModule)
    {
        if ((object)targetModule == (object)this.module)
            return this;
        if ((object)targetModule == (object)this.parameter.Module)
            return this.parameter;
        return new ParameterRefPseudoDeclaration(this.parameter, targetModule);
    }

    /// <summary>
    /// Writes the reflection name of the current declaration into a <see cref="T:System.Text.StringBuilder"/>.
    /// </summary>
    /// <param name="stringBuilder"><see cref="T:System.Text.StringBuilder"/> to which the name should be written.</param>
    /// <param name="options">Options specifying how the name should be written.</param>
    public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
    {
        this.WriteReflectionName(stringBuilder, options, NameMapper.Default);
    }

    /// <summary>
    /// Writes the reflection name of the current declaration into a <see cref="T:System.Text.StringBuilder"/>.
    /// </summary>
    /// <param name="stringBuilder"><see cref="T:System.Text.StringBuilder"/> to which the name should be written.</param>
    /// <param name="options">Options specifying how the name should be written.</param>
    /// <param name="mapper">Name mapper.</param>
    public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
    {
        this.parameter.WriteReflectionName( stringBuilder, options, mapper, (IMethod) this.declaringMethod );
    }
}
