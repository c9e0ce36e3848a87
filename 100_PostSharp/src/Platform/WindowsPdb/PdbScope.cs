/*
 * Holds one lexical scope of a method's debug information: an IL offset range, its local
 * variables, constants and imported namespaces, plus child scopes that form a tree. Children are
 * appended with AddChildScope and walked parent-first by Visit. The explicit interface members
 * expose the same lists through the debug-writer interfaces.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.WindowsPdb;

internal class PdbScope : IDebugLocalScope, IDebugLocalScopeMembers, ICustomDebuggingInformationOwner
{

    public int StartOffset { get; }

    public int EndOffset { get; }

    public IReadOnlyList<PdbVariable> Variables { get; }

    public IReadOnlyList<PdbConstant> Constants { get; }

    public IReadOnlyList<PdbNamespace> Namespaces { get; }

    public IReadOnlyList<PdbScope> Children => this.children;

    private List<PdbScope> children;

    public MetadataToken NamespaceForwardMethodToken { get; private set; }

    public MetadataToken ModuleForwardModuleToken { get; private set; }

    IReadOnlyList<IDebugLocalVariable> IDebugLocalScopeMembers.Variables => this.Variables;

    IReadOnlyList<IDebugLocalConstant> IDebugLocalScopeMembers.Constants => this.Constants;

    IReadOnlyList<IDebugLocalScope> IDebugLocalScope.Children => this.Children;

    public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

    public PdbScope( int startOffset, int endOffset, PdbVariable[] variables, PdbConstant[] constants, PdbNamespace[] namespaces )
    {
        this.StartOffset = startOffset;
        this.EndOffset = endOffset;
        // Null arrays become empty ones, so readers of these lists never need a null check.
        this.Variables = variables ?? Array.Empty<PdbVariable>();
        this.Constants = constants ?? Array.Empty<PdbConstant>();
        this.Namespaces = namespaces ?? Array.Empty<PdbNamespace>();
        this.children = new List<PdbScope>();
    }

    public void AddChildScope( PdbScope childScope )
    {
        this.children.Add( childScope );
    }

    public void Visit( Action<PdbScope> action )
    {
        // Pre-order walk: the action sees this scope before any descendant, and children in the
        // order they were added.
        action( this );

        foreach ( var child in this.children )
        {
            child.Visit( action );
        }
    }
}
