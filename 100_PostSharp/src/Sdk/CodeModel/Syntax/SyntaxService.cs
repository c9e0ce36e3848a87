using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel.Syntax;

/// <summary>
/// Implements the <see cref="IMethodBodyService"/> interface and provides method body analysis capabilities for the MSIL
/// and C# backends. Do not use it directly, but use <see cref="IMethodBodyService"/> instead.
/// </summary>
public sealed class SyntaxService : IMethodBodyService, ISyntaxService
{
    private readonly ModuleDeclaration module;

    public SyntaxService( ModuleDeclaration module )
    {
        this.module = module;
    }

    /// <summary>
    /// Gets a method body from a method defined using either Reflection or Cecil. The input method should ideally
    /// be a method definition, in which case the method body from the current module
    /// is returned. If the method is a method reference, the method for which the <c>MethodBody</c> is returned
    /// might be a different one; if for instance types are unified, the method returned will be the method in the
    /// original module, not the replacing method.
    /// </summary>
    /// <param name="method">A method definition for which the <c>MethodBody</c> is returned.</param>
    /// <param name="abstractionLevel">A level of abstraction.</param>
    /// <returns>An <see cref="IMethodBody"/> for the method.</returns>
    public IMethodBody GetMethodBody( MethodBase method, MethodBodyAbstractionLevel abstractionLevel )
    {
        // The module declares only the generic method definition, so an instantiation such as
        // M<int> is mapped back to M<T> before lookup.
        if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
        {
            method = ((MethodInfo) method).GetGenericMethodDefinition();
        }

        // Throws if the method is not declared or referenced in this module.
        if (!this.module.FindDeclaration(method, out MetadataDeclaration? methodDeclaration, out _))
        {
            throw new ArgumentOutOfRangeException( nameof(method) );
        }

        var definition = ((IMethod) methodDeclaration).GetMethodDefinition();

        // The default level returns the raw body of the definition. Any other level is treated as
        // Syntax.
        return abstractionLevel == default(MethodBodyAbstractionLevel)
            ? definition.MethodBody
            : this.GetMethodBody( definition, MethodBodyAbstractionLevel.Syntax );
    }

    /// <summary>
    /// Gets a method body from a method defined in .NET metadata. The method should belong
    /// to the current module. The <see cref="SyntaxService"/> caches the resulting object, in such
    /// a way that two calls to this methods return the exact same object.
    /// </summary>
    /// <param name="method">A method definition for which the <c>MethodBody</c> is returned.</param>
    /// <param name="abstractionLevel">A level of abstraction.</param>
    /// <returns>An <see cref="IMethodBody"/> for the method.</returns>
    public SyntaxMethodBody GetMethodBody( MethodDefDeclaration method, MethodBodyAbstractionLevel abstractionLevel )
    {
        // Only the syntax level is supported here. Any other level throws rather than falling
        // back.
        if ( abstractionLevel != MethodBodyAbstractionLevel.Syntax )
        {
            throw new ArgumentOutOfRangeException( nameof(abstractionLevel) );
        }

        // Returns null for methods that cannot have a body, and for bodies that have no root
        // instruction block.
        if (!method.MayHaveBody || method.MethodBody.RootInstructionBlock == null)
        {
            return null;
        }

        // The syntax body is cached as a tag on the method, so repeated calls return the same
        // instance.
        var cachedMethodBody = method.GetTag<SyntaxMethodBody>( cacheTag );

        if ( cachedMethodBody == null )
        {
            cachedMethodBody = new SyntaxMethodBody( method );
            // Initialized before it is stored, so the cache only ever holds initialized bodies.
            cachedMethodBody.Initialize();
            method.SetTag( cacheTag, cachedMethodBody );
        }

        return cachedMethodBody;
    }

    /// <summary>
    /// Key under which syntax bodies are stored on method declarations. Changing it detaches every
    /// existing cache entry.
    /// </summary>
    private static readonly TagId cacheTag = TagId.Register( "1DEBD3C3-411D-45AD-9EDB-CD4744A9EB7F" );
}
