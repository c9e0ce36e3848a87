/*
 * Rewrites a Visual Basic document so that one field or property declared with a generic
 * collection type gets a replacement generic type with the same type arguments. HashSet becomes
 * AdvisableHashSet, other one-argument generics become AdvisableCollection, and two-argument
 * generics become AdvisableDictionary. CreateAsync loads the semantic model and builds the nested
 * rewriter, whose constructor finds the declaration and computes the new type once. RewriteAsync
 * feeds the current syntax root through Rewrite, which replaces the declaration's type, matching
 * New expressions and a property's Set parameter, then adds an Imports for
 * PostSharp.Patterns.Collections when none exists.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Simplification;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.QuickAction.Rewriters.VisualBasic
{
  [Immutable]
  internal partial class VisualBasicChildFieldTypeEnhancer : RoslynCodeEnhancer<ChangeChildFieldTypeEnhancementSpec>
  {
    /// <summary>
    /// Built once in CreateAsync; it also supplies NewType for Title.
    /// </summary>
    private readonly VisualBasicChildFieldRewriter rewriter;

    /// <summary>
    /// Fails if the code element is not a RoslynCodeElement, or if the rewriter's constructor
    /// rejects the declared type (non-generic, or arity other than 1 or 2).
    /// </summary>
    public static async ValueTask<VisualBasicChildFieldTypeEnhancer> CreateAsync( ChangeChildFieldTypeEnhancementSpec spec, CancellationToken cancellationToken = default )
    {
      var codeElement = (RoslynCodeElement) spec.CodeElement;
      var semanticModel = await codeElement.Document.GetSemanticModelAsync( cancellationToken );

      var rewriter = new VisualBasicChildFieldTypeEnhancer.VisualBasicChildFieldRewriter( codeElement, semanticModel );

      return new VisualBasicChildFieldTypeEnhancer( spec, rewriter );
    }

    /// <summary>
    /// Imports are checked on the original root; the rewriter never touches Imports statements, so
    /// the result matches checking the rewritten tree. AddImports appends after any existing
    /// Imports.
    /// </summary>
    public CompilationUnitSyntax Rewrite( CompilationUnitSyntax root )
    {
      var compilationUnitSyntax = (CompilationUnitSyntax) rewriter.VisitCompilationUnit( root );

      if ( this.IsUsingMissing( root ) )
      {
        // The leading space separates the name from the Imports keyword, and the CRLF ends the
        // statement on its own line.
        var importsClauseSyntaxes = SyntaxFactory.SimpleImportsClause( SyntaxFactory.ParseName( "PostSharp.Patterns.Collections" ).WithLeadingTrivia( new[] { SyntaxFactory.Space } ) ).WithTrailingTrivia( SyntaxFactory.CarriageReturnLineFeed );
        var importsStatementSyntax = SyntaxFactory.ImportsStatement( SyntaxFactory.SeparatedList<ImportsClauseSyntax>( new[] { importsClauseSyntaxes } ) );

        compilationUnitSyntax = compilationUnitSyntax.AddImports( importsStatementSyntax );
      }

      return compilationUnitSyntax;
    }

    private bool IsUsingMissing( SyntaxNode root )
    {
      // Only a clause whose text is exactly the namespace counts; an aliased clause such as "C =
      // PostSharp.Patterns.Collections" does not, so another Imports would be added.
      return !root.DescendantNodes( descendIntoTrivia: false ).OfType<ImportsStatementSyntax>().Any( x => x.ImportsClauses.Any( y => y.ToString() == "PostSharp.Patterns.Collections" ) );
    }

    public async Task<Document> RewriteAsync( CancellationToken cancellationToken )
    {
      // The root comes from the same tree the semantic model was built on, so the rewriter's
      // stored nodes and speculative binding refer to nodes in this tree.
      var semanticModel = await this.CodeElement.Document.GetSemanticModelAsync( cancellationToken );
      var compilationUnitSyntax = (CompilationUnitSyntax) await semanticModel.SyntaxTree.GetRootAsync( cancellationToken );
      var compilationUnitSyntax1 = this.Rewrite( compilationUnitSyntax );
      // Returns a new Document; the one held by CodeElement keeps its old root.
      var document = this.CodeElement.Document.WithSyntaxRoot( compilationUnitSyntax1 );

      return document;
    }

    public override string Title
    {
      // TypeSyntax.ToString omits the trivia, e.g. "Change type to AdvisableCollection(Of
      // Integer)".
      get { return $"Change type to {this.rewriter.NewType}"; }
    }

    [Immutable]
    private class VisualBasicChildFieldRewriter : VisualBasicSyntaxRewriter
    {
      [Reference]
      private readonly RoslynCodeElement codeElement;

      [Reference]
      private readonly SemanticModel semanticModel;

      [Reference]
      public TypeSyntax NewType { get; private set; }

      [Reference]
      private readonly SimpleAsClauseSyntax newAsClauseSyntax;

      [Reference]
      private readonly VariableDeclaratorSyntax oldField;

      [Reference]
      private readonly PropertyStatementSyntax oldProperty;

      public bool HasImports { get; private set; }

      public VisualBasicChildFieldRewriter( RoslynCodeElement codeElement, SemanticModel semanticModel )
      {
        this.codeElement = codeElement;
        this.semanticModel = semanticModel;

        // For a field the declaring syntax is the identifier, whose parent is the
        // VariableDeclarator; for a property it is the PropertyStatement itself. Only the first
        // declaring reference is used.
        this.oldField = this.codeElement.Symbol.DeclaringSyntaxReferences[0].GetSyntax().Parent as VariableDeclaratorSyntax;
        this.oldProperty = this.codeElement.Symbol.DeclaringSyntaxReferences[0].GetSyntax() as PropertyStatementSyntax;

        if ( this.oldField != null )
        {
          this.NewType = GetNewType( this.oldField.AsClause );
        }
        else if ( this.oldProperty != null )
        {
          this.NewType = GetNewType( this.oldProperty.AsClause );
        }

        this.newAsClauseSyntax = this.CreateAsClauseSyntax( this.NewType );
      }

      private static TypeSyntax GetNewType( AsClauseSyntax oldType )
      {
        GenericNameSyntax oldGenericType = null;

        // Example: "As System.Collections.Generic.HashSet(Of String)" is a QualifiedName whose
        // Right is the GenericName HashSet; "As Dictionary(Of String, Integer)" is a GenericName
        // directly.
        var type = oldType.Type();

        if ( type.IsKind( SyntaxKind.QualifiedName ) )
        {
          oldGenericType = ((QualifiedNameSyntax) type).Right as GenericNameSyntax;
        }
        else if ( type.IsKind( SyntaxKind.GenericName ) )
        {
          oldGenericType = (GenericNameSyntax) type;
        }

        if ( oldGenericType == null )
        {
          throw new Sdk.AssertionFailedException( $"It is not possible to process non-generic types ({type})" );
        }

        string genericName;

        if ( oldGenericType.Arity == 1 )
        {
          // Case-insensitive because Visual Basic identifiers are. HashSet(Of String) gives
          // AdvisableHashSet(Of String), List(Of Integer) gives AdvisableCollection(Of Integer).
          if ( oldGenericType.Identifier.ToString().Equals( "HashSet", StringComparison.OrdinalIgnoreCase ) )
          {
            genericName = "AdvisableHashSet";
          }
          else
          {
            genericName = "AdvisableCollection";
          }
        }
        else if ( oldGenericType.Arity == 2 )
        {
          // Dictionary(Of String, Integer) gives AdvisableDictionary(Of String, Integer).
          genericName = "AdvisableDictionary";
        }
        else
        {
          throw new Sdk.AssertionFailedException( $"It is possible to process with types with arity 1 and 2 (oldType: {oldType}).");
        }

        // Any namespace qualifier is dropped, so the bare name depends on the Imports that Rewrite
        // adds. The old type's trivia is kept and the Simplifier annotation is attached.
        return SyntaxFactory.GenericName( genericName, oldGenericType.TypeArgumentList )
          .WithLeadingTrivia( type.GetLeadingTrivia() )
          .WithTrailingTrivia( type.GetTrailingTrivia() )
          .WithAdditionalAnnotations( Simplifier.Annotation );
      }

      public override SyntaxNode VisitVariableDeclarator( VariableDeclaratorSyntax node )
      {
        // Reference equality only matches when the visited tree is the one the declaration was
        // taken from.
        if ( this.oldField != null && node == this.oldField )
        {
          AsClauseSyntax newAsClause = this.newAsClauseSyntax;
          // "As New List(Of T)" keeps its As New form with only the created type swapped; any
          // other As clause becomes "As NewType".
          if ( this.oldField.AsClause is AsNewClauseSyntax asNewClause && asNewClause.NewExpression is ObjectCreationExpressionSyntax asNewCreation )
          {
            newAsClause = asNewClause.WithNewExpression( asNewCreation.WithType( this.NewType ) );
          }

          var variableDeclaratorSyntax = node.WithAsClause( newAsClause.WithLeadingTrivia( this.oldField.AsClause.GetLeadingTrivia() ).WithTrailingTrivia( this.oldField.AsClause.GetTrailingTrivia() ) ).WithLeadingTrivia( this.oldField.GetLeadingTrivia() ).WithTrailingTrivia( this.oldField.GetTrailingTrivia() ).WithAdditionalAnnotations( Formatter.Annotation );

          // Handles the "As List(Of T) = New List(Of T)()" form by swapping the created type while
          // keeping arguments and any collection initializer.
          if ( node.Initializer != null && node.Initializer.Value.IsKind( SyntaxKind.ObjectCreationExpression ) )
          {
            var initializer = (ObjectCreationExpressionSyntax) node.Initializer.Value;
            variableDeclaratorSyntax = variableDeclaratorSyntax.WithInitializer( node.Initializer.WithValue( initializer.WithType( this.NewType ) ) ).WithLeadingTrivia( this.oldField.GetLeadingTrivia() ).WithTrailingTrivia( this.oldField.GetTrailingTrivia() ).WithAdditionalAnnotations( Formatter.Annotation );
          }

          return variableDeclaratorSyntax;
        }

        return node;
      }

      /// <summary>
      /// Reached for auto-properties; when the statement sits inside an expanded property,
      /// VisitPropertyBlock returns without visiting it.
      /// </summary>
      public override SyntaxNode VisitPropertyStatement( PropertyStatementSyntax node )
      {
        if ( this.oldProperty != null && node == this.oldProperty )
        {
          AsClauseSyntax newAsClause = this.newAsClauseSyntax;
          if ( this.oldProperty.AsClause is AsNewClauseSyntax asNewClause && asNewClause.NewExpression is ObjectCreationExpressionSyntax asNewCreation )
          {
            newAsClause = asNewClause.WithNewExpression( asNewCreation.WithType( this.NewType ) );
          }

          var propertyStatementSyntax = this.oldProperty.WithAsClause( newAsClause ).WithLeadingTrivia( this.oldProperty.GetLeadingTrivia() ).WithTrailingTrivia( this.oldProperty.GetTrailingTrivia() ).WithAdditionalAnnotations( Formatter.Annotation );

          if ( node.Initializer != null && node.Initializer.Value.IsKind( SyntaxKind.ObjectCreationExpression ) )
          {
            var initializer = (ObjectCreationExpressionSyntax) node.Initializer.Value;
            propertyStatementSyntax = propertyStatementSyntax.WithInitializer( this.oldProperty.Initializer.WithValue( initializer.WithType( this.NewType ) ) ).WithTrailingTrivia( this.oldProperty.GetTrailingTrivia() ).WithLeadingTrivia( this.oldProperty.GetLeadingTrivia() );
          }

          return propertyStatementSyntax;
        }

        return node;
      }

      /// <summary>
      /// An expanded property always gets a plain "As NewType" clause, then its Set accessor
      /// parameter is retyped to match.
      /// </summary>
      public override SyntaxNode VisitPropertyBlock( PropertyBlockSyntax node )
      {
        if ( this.oldProperty != null && node.PropertyStatement == this.oldProperty )
        {
          var propertyStatementSypject = this.oldProperty.WithAsClause( this.newAsClauseSyntax );
          var propertyBlockSyntax = node.WithPropertyStatement( propertyStatementSypject );

          // SingleOrDefault expects at most one Set accessor, which a valid property block has.
          var settParameterImplicit = propertyBlockSyntax.Accessors.SingleOrDefault( x => x.AccessorStatement.AccessorKeyword.ToString().Equals( "Set",
            StringComparison.OrdinalIgnoreCase ) );

          // A Set with no parentheses has a null ParameterList and an implicit value parameter, so
          // nothing needs retyping.
          if ( settParameterImplicit != null && settParameterImplicit.AccessorStatement.ParameterList != null )
          {
            // Trailing trivia is removed so the closing parenthesis follows the parameter
            // directly.
            var parameter = settParameterImplicit.AccessorStatement.ParameterList.Parameters.Single().WithAsClause( this.newAsClauseSyntax ).WithoutTrailingTrivia();

            var parameterListSyntax = SyntaxFactory.ParameterList( SyntaxFactory.SeparatedList( new[] { parameter } ) );

            var newSettAccessor = settParameterImplicit.WithAccessorStatement( settParameterImplicit.AccessorStatement.WithParameterList( parameterListSyntax ).WithTrailingTrivia( settParameterImplicit.AccessorStatement.GetTrailingTrivia() ) );

            propertyBlockSyntax = propertyBlockSyntax.ReplaceNode( settParameterImplicit, newSettAccessor );
          }

          return propertyBlockSyntax.WithLeadingTrivia( this.oldProperty.GetLeadingTrivia() ).WithTrailingTrivia( this.oldProperty.GetTrailingTrivia() ).WithAdditionalAnnotations( Formatter.Annotation );
        }

        // Unmatched blocks are visited normally so assignments inside accessor bodies still reach
        // VisitAssignmentStatement.
        return base.VisitPropertyBlock( node );
      }

      public override SyntaxNode VisitAssignmentStatement( AssignmentStatementSyntax node )
      {
        // Only assignments whose right side is a New expression are candidates, e.g. "items = New
        // List(Of Integer)()" or "Me.items = New List(Of Integer)()".
        if ( !node.Right.IsKind( SyntaxKind.ObjectCreationExpression ) )
          return node;

        IdentifierNameSyntax identifierNameSyntax;

        if ( node.Left.IsKind( SyntaxKind.IdentifierName ) )
        {
          identifierNameSyntax = (IdentifierNameSyntax) node.Left;
        }
        else if ( node.Left.IsKind( SyntaxKind.SimpleMemberAccessExpression ) )
        {
          var memberAresExpression = (MemberAccessExpressionSyntax) node.Left;
          if ( memberAresExpression.Name.Kind() == SyntaxKind.IdentifierName )
          {
            identifierNameSyntax = (IdentifierNameSyntax) memberAresExpression.Name;
          }
          else
          {
            return node;
          }
        }
        else
        {
          return node;
        }

        // Binds the left side speculatively at the identifier's position, so the same name
        // declared locally or on another object resolves to a different symbol.
        var speculativeSymbolInfo = this.semanticModel.GetSpeculativeSymbolInfo( identifierNameSyntax.SpanStart, node.Left, SpeculativeBindingOption.BindAsExpression );

        // Ambiguous candidates, an unresolved name, or a different symbol leave the statement
        // unchanged.
        if ( speculativeSymbolInfo.CandidateSymbols.Length != 0 || speculativeSymbolInfo.Symbol == null || !speculativeSymbolInfo.Symbol.Equals( this.codeElement.Symbol ) )
        {
          return node;
        }

        // "items = New List(Of Integer)()" becomes "items = New AdvisableCollection(Of
        // Integer)()"; arguments and initializers are kept.
        var objectCreationExpressionSyntax = ((ObjectCreationExpressionSyntax) node.Right).WithType( this.NewType ).WithAdditionalAnnotations( Formatter.Annotation );

        return node.WithRight( objectCreationExpressionSyntax );
      }

      private SimpleAsClauseSyntax CreateAsClauseSyntax( TypeSyntax newType )
      {
        // The space separates the type from the As keyword that SimpleAsClause creates.
        return SyntaxFactory.SimpleAsClause( newType.WithLeadingTrivia( SyntaxFactory.Space ) );
      }
    }
  }
}
