/*
 * Walks a Visual Basic syntax tree and, for each declaration it meets (classes, modules, methods,
 * constructors, operators, properties, events, accessors, variables and parameters), passes the
 * line span of its name token and a name built from the declared symbol by
 * DeclarationInfoNameSymbolVisitor to the shared builder. Each Visit override reports first and
 * then calls the base visit, so nested declarations are still reached. Where a class, property or
 * event lacks a constructor or accessor, a hidden element with a synthesized name and the parent's
 * name is added at the declaring identifier's span. GetDeclaredSymbol is called on the walked
 * nodes, so the semantic model is expected to cover the same tree.
 */
using System.Threading;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic;

[ThreadAffine]
internal class VisualBasicEnhancedCodeElementsSyntaxWalker : VisualBasicSyntaxWalker
{
    [Reference]
    private readonly RoslynEnhancedCodeElementsBuilder builder;

    [Reference]
    private readonly SemanticModel semanticModel;

    private CancellationToken cancellationToken;

    /// <summary>
    /// Node depth makes the walker visit nodes only, not tokens or trivia, so every token reported
    /// here is reached through its declaring node.
    /// </summary>
    public VisualBasicEnhancedCodeElementsSyntaxWalker( SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken )
        : base( SyntaxWalkerDepth.Node )
    {
        this.builder = builder;
        this.cancellationToken = cancellationToken;
        this.semanticModel = semanticModel;
    }

    public override void VisitClassStatement(ClassStatementSyntax node)
    {
        string parentName = this.GetDeclarationInfoName( this.semanticModel.GetDeclaredSymbol(node) );
        this.AddElement( node.Identifier, parentName );

        // When HasNonDefaultConstructor is false, a hidden element named parentName plus "..ctor"
        // (a dot separator and the CLR constructor name ".ctor") is placed on the class
        // identifier, with the class as parent.
        if ( !node.HasNonDefaultConstructor() )
        {
            this.AddHiddenElement( node.Identifier, parentName + "..ctor", parentName );
        }

        base.VisitClassStatement( node );
    }

    public override void VisitModuleStatement( ModuleStatementSyntax node )
    {
        this.AddElement( node.Identifier );
        base.VisitModuleStatement( node );
    }

    public override void VisitMethodStatement( MethodStatementSyntax node )
    {
        this.AddElement( node.Identifier );
        base.VisitMethodStatement( node );
    }

    public override void VisitSubNewStatement( SubNewStatementSyntax node )
    {
        this.AddElement( node.NewKeyword );
        base.VisitSubNewStatement( node );
    }

    public override void VisitOperatorStatement( OperatorStatementSyntax node )
    {
        this.AddElement( node.OperatorKeyword );
        base.VisitOperatorStatement( node );
    }

    public override void VisitPropertyStatement( PropertyStatementSyntax node )
    {
        ISymbol declaredSymbol = this.semanticModel.GetDeclaredSymbol( node );
        string propertyName = this.GetDeclarationInfoName( declaredSymbol );
        this.AddElement( node.Identifier, propertyName );

        // A missing getter is named without a type, as "Parent.get_Name()", while a missing setter
        // carries the property type, as "Parent.set_Name(Type)"; both sit on the property
        // identifier.
        if ( !node.HasGetter() )
        {
            this.AddHiddenElement( node.Identifier, this.GetAccessorDeclarationInfoName( declaredSymbol, "get" ), propertyName );
        }

        if ( !node.HasSetter() )
        {
            this.AddHiddenElement( node.Identifier, this.GetPropertyAccessorDeclarationInfoName( declaredSymbol, "set" ), propertyName );
        }

        base.VisitPropertyStatement( node );
    }

    public override void VisitEventStatement( EventStatementSyntax node )
    {
        ISymbol declaredSymbol = this.semanticModel.GetDeclaredSymbol( node );
        string name = this.GetDeclarationInfoName( declaredSymbol );
        this.AddElement( node.Identifier, name );

        // All three missing event accessors carry the event type, so event E in class C gives
        // "C.add_E(T)", "C.remove_E(T)" and "C.raise_E(T)", where C and T are names from
        // GetDeclarationInfoName.
        if ( !node.HasAdder() )
        {
            this.AddHiddenElement( node.Identifier, GetEventAccessorDeclarationInfoName( declaredSymbol, "add" ), name );
        }

        if ( !node.HasRemover() )
        {
            this.AddHiddenElement( node.Identifier, GetEventAccessorDeclarationInfoName( declaredSymbol, "remove" ), name );
        }

        if ( !node.HasRaiser() )
        {
            this.AddHiddenElement( node.Identifier, GetEventAccessorDeclarationInfoName( declaredSymbol, "raise" ), name );
        }

        base.VisitEventStatement( node );
    }

    public override void VisitVariableDeclarator( VariableDeclaratorSyntax node )
    {
        // One declarator can hold several names, as in "Dim a, b As Integer"; each name gets its
        // own element, named from the symbol declared by that identifier's parent node.
        foreach ( var name in node.Names )
        {
            this.AddElement( name.Identifier );
        }

        base.VisitVariableDeclarator( node );
    }

    public override void VisitAccessorStatement( AccessorStatementSyntax node )
    {
        ISymbol declaredSymbol = this.semanticModel.GetDeclaredSymbol( node );
        string declarationInfoName = this.GetDeclarationInfoName( declaredSymbol );
        // The span recorded is the accessor keyword, such as Get or Set, not an identifier.
        this.AddElement( node.AccessorKeyword, declarationInfoName );
        base.VisitAccessorStatement( node );
    }

    public override void VisitParameter( ParameterSyntax node )
    {
        // A parameter's parent is its parameter list, and that list's parent is the declaring
        // statement whose symbol is looked up.
        var parameter = node.Parent;
        var method = parameter!.Parent;

        ISymbol? methodSymbol = this.semanticModel.GetDeclaredSymbol( method! );

        // If the statement declares no symbol, the parameter is skipped.
        if ( methodSymbol == null )
        {
            return;
        }

        // An indexed property's parameters belong to both accessors, so the same parameter token
        // is recorded once per accessor that exists.
        if ( methodSymbol.Kind == SymbolKind.Property )
        {
            // This is a parameter of a property indexer.
            IPropertySymbol indexer = (IPropertySymbol) methodSymbol;

            if ( indexer.GetMethod != null )
            {
                this.VisitParameter( node, indexer.GetMethod );
            }

            if ( indexer.SetMethod != null )
            {
                this.VisitParameter( node, indexer.SetMethod );
            }
        }
        else
        {
            this.VisitParameter( node, methodSymbol );
        }
    }

    private void VisitParameter( ParameterSyntax node, ISymbol methodSymbol )
    {
        // The name joins the owner's name and the parameter text with "@"; parameter x of a method
        // named C.M(Integer) gives "C.M(Integer)@x", where the method part is whatever
        // GetDeclarationInfoName produces.
        string parameterName = this.GetDeclarationInfoName( methodSymbol ) + "@" + node.Identifier.Identifier.Text;
        this.AddElement( node.Identifier.Identifier, parameterName );
    }

    private string GetDeclarationInfoName( ISymbol symbol )
    {
        var declarationInfoNameStringVisitor = new DeclarationInfoNameSymbolVisitor();
        declarationInfoNameStringVisitor.Visit( symbol );
        return declarationInfoNameStringVisitor.ToString();
    }

    private void AddElement( SyntaxToken token )
    {
        // The symbol comes from the token's parent node, so the token must be the identifier or
        // keyword owned by the declaring node.
        this.AddElement( token, this.GetDeclarationInfoName( this.semanticModel.GetDeclaredSymbol( token.Parent! ) ) );
    }

    private void AddHiddenElement( SyntaxToken token, string declarationInfoFullName, string? parentDeclarationInfoFullName = null, string? displayName = null, string? semantic = null )
    {
        // GetLineSpan turns the token's character span into a file path with start and end line
        // and column positions.
        this.builder.AddHiddenElement( token.SyntaxTree!.GetLineSpan( token.Span ), declarationInfoFullName, parentDeclarationInfoFullName, displayName, semantic );
    }

    private void AddElement( SyntaxToken token, string declarationInfoFullName )
    {
        this.builder.AddElement( token.SyntaxTree!.GetLineSpan( token.Span ), declarationInfoFullName );
    }

    private string GetBackingFieldDeclarationInfoName( ISymbol propertySymbol )
    {
        string name = this.GetDeclarationInfoName( propertySymbol.ContainingType );
        return $"{name}._{propertySymbol.Name}";
    }

    private string GetEventAccessorDeclarationInfoName( ISymbol symbol, string prefix )
    {
        var eventSymbol = (IEventSymbol) symbol;
        string eventTypeName = this.GetDeclarationInfoName( eventSymbol.Type );
        return this.GetAccessorDeclarationInfoName( eventTypeName, eventSymbol, prefix );
    }

    private string GetPropertyAccessorDeclarationInfoName( ISymbol symbol, string prefix )
    {
        var propertySymbol = (IPropertySymbol) symbol;
        string propertyTypeName = this.GetDeclarationInfoName( propertySymbol.Type );
        return this.GetAccessorDeclarationInfoName( propertyTypeName, propertySymbol, prefix );
    }

    /// <summary>
    /// Builds "Parent.prefix_Name(Type)" from the containing type, so prefix "set", property Count
    /// and type name T give "Parent.set_Count(T)".
    /// </summary>
    private string GetAccessorDeclarationInfoName( string typeName, ISymbol parentSymbol, string prefix )
    {
        string parentName = this.GetDeclarationInfoName( parentSymbol.ContainingType );
        string accessorName = $"{prefix}_{parentSymbol.Name}({typeName})";
        return $"{parentName}.{accessorName}";
    }

    /// <summary>
    /// Same form as the typed overload but with empty parentheses, which the getter name uses.
    /// </summary>
    private string GetAccessorDeclarationInfoName( ISymbol parentSymbol, string prefix )
    {
        string parentName = this.GetDeclarationInfoName( parentSymbol.ContainingType );
        string accessorName = $"{prefix}_{parentSymbol.Name}()";
        return $"{parentName}.{accessorName}";
    }

}
