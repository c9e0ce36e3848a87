/*
 * Exposes one SyntaxService for the project's module under both the IMethodBodyService and
 * ISyntaxService contracts.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.CodeModel.Syntax;

internal sealed class SyntaxServiceTask : Task, IServiceProvider<IMethodBodyService>, IServiceProvider<ISyntaxService>
{
    /// <summary>
    /// Created lazily when either iterator is first enumerated, not when it is called, and shared
    /// afterwards, so both interfaces yield the same instance and the same per-method cache.
    /// </summary>
    private SyntaxService service;

    public IEnumerable<IMethodBodyService> GetServices()
    {
        if (this.service == null)
        {
            this.service = new SyntaxService( this.Project.Module );
        }

        yield return this.service;
    }

    IEnumerable<ISyntaxService> IServiceProvider<ISyntaxService>.GetServices()
    {
        if (this.service == null)
        {
            this.service = new SyntaxService( this.Project.Module );
        }

        yield return this.service;
    }
}
