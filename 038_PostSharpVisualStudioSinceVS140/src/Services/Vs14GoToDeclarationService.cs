/*
 * Resolves a declaration description into a Roslyn symbol in the current Visual Studio solution,
 * then navigates to that symbol. Each public method first finds the project whose assembly name
 * equals the declaration's assembly full name and gets its compilation. It then dispatches on the
 * declaration kind to overloads that locate the containing type by its CLR metadata name. Those
 * overloads filter the type's members by name and, for methods and indexers, by comparing a
 * signature string with the declaration's ToString. Cancellation while building the compilation
 * yields a null symbol rather than an exception.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Collections.Immutable;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    [Export( typeof(IGoToDeclarationService) )]
    [Immutable]
    internal class Vs14GoToDeclarationService : IGoToDeclarationService
    {
        /// <summary>
        /// Resolved on first access through Value, so the workspace is not created until a lookup
        /// runs.
        /// </summary>
        [Reference]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        [ImportingConstructor]
        public Vs14GoToDeclarationService( Lazy<VisualStudioWorkspace> workspace )
        {
            this.workspace = workspace;
        }

        /// <summary>
        /// Returns false when no project or symbol matches; otherwise returns whatever the
        /// workspace's TryGoToDefinition reports.
        /// </summary>
        public async Task<bool> GoToDeclarationAsync( DeclarationInfo declaration, CancellationToken cancellationToken )
        {
            Project project = this.GetProject( declaration );

            if ( project == null )
            {
                return false;
            }

            var symbol = await this.TryGetSymbol( declaration, project, cancellationToken );

            if ( symbol == null )
            {
                return false;
            }

            return this.workspace.Value.TryGoToDefinition( symbol, project, cancellationToken );
        }

        public bool IsGoToDeclarationAvailable( DeclarationInfo declaration )
        {
            var project = this.GetProject( declaration );

            if ( project == null )
            {
                return false;
            }
            
            // TryGetCompilation succeeds only when the compilation is already available, so this
            // synchronous check never builds one. If the compilation is not ready, it reports
            // false even when the symbol exists.
            if ( !project.TryGetCompilation( out var compilation ) )
            {
                return false;
            }

            return this.TryGetSymbol( declaration, compilation ) != null;
        }

        /// <summary>
        /// Unlike the synchronous check, this variant awaits GetCompilationAsync and so may trigger
        /// a compilation build.
        /// </summary>
        public async Task<bool> IsGoToDeclarationAvailableAsync( DeclarationInfo declaration, CancellationToken cancellationToken )
        {
            Project project = this.GetProject( declaration );

            if ( project == null )
            {
                return false;
            }

            var symbol = await this.TryGetSymbol( declaration, project, cancellationToken );

            return symbol != null;
        }

        private Project GetProject( DeclarationInfo declaration )
        {
            var solution = this.workspace.Value.CurrentSolution;
            if ( solution == null )
            {
                TraceUtility.TraceInformation( "No current solution." );
                return null;
            }

            // Compares the project's AssemblyName with the declaration's assembly FullName using
            // ordinal equality. When several projects match, the first wins, and null is returned
            // when none match.
            return solution.Projects.FirstOrDefault( p => p.AssemblyName == declaration.Assembly.FullName );
        }

        private async Task<ISymbol> TryGetSymbol( DeclarationInfo declaration, Project project, CancellationToken cancellationToken )
        {
            try
            {
                var compilation = await project.GetCompilationAsync( cancellationToken );

                if ( compilation == null )
                {
                    return null;
                }

                return this.TryGetSymbol( declaration, compilation );
            }
            catch ( OperationCanceledException )
            {
                return null;
            }
        }

        private ISymbol TryGetSymbol( DeclarationInfo declaration, Compilation compilation )
        {
            if ( !TryGetSymbol( declaration, compilation, out var symbol ) )
            {
                return null;
            }

            return symbol;
        }

        private bool TryGetSymbol( DeclarationInfo declaration, Compilation compilation, out ISymbol symbol )
        {
            // Constructors and property accessors are resolved as methods so that overloads can be
            // told apart by signature. Any kind not listed here returns false with a null symbol.
            switch ( declaration.Kind )
            {
                case DeclarationKind.Constructor:
                case DeclarationKind.Method:
                case DeclarationKind.PropertyGet:
                case DeclarationKind.PropertySet:
                    return TryGetSymbol( (MethodDeclarationInfo) declaration, compilation, out symbol );

                case DeclarationKind.Type:
                    return TryGetSymbol( (TypeDeclarationInfo) declaration, compilation, out symbol );

                case DeclarationKind.Property:
                    return TryGetSymbol( (PropertyDeclarationInfo) declaration, compilation, out symbol );

                case DeclarationKind.Event:
                    // Events and fields are matched by name alone, and the first member found
                    // wins.
                    return TryGetSymbol<IEventSymbol>( (EventDeclarationInfo) declaration, compilation, out symbol );

                case DeclarationKind.Field:
                    return TryGetSymbol<IFieldSymbol>( (FieldDeclarationInfo) declaration, compilation, out symbol );

                case DeclarationKind.Parameter:
                    return TryGetSymbol( (ParameterDeclarationInfo) declaration, compilation, out symbol );

                default:
                    symbol = null;
                    return false;
            }
        }

        private bool TryGetSymbol( ParameterDeclarationInfo declaration, Compilation compilation, out ISymbol parameterSymbol )
        {
            parameterSymbol = null;
            // A parameter can be resolved only through its declaring method, which must be a
            // method declaration. Otherwise the lookup fails.
            if ( !( declaration.Parent is MethodDeclarationInfo methodDeclaration ) )
            {
                return false;
            }
            if ( !TryGetSymbol( methodDeclaration, compilation, out var methodSymbol ))
            {
                return false;
            }

            if ( !( methodSymbol is IMethodSymbol methodSymbol2 ) )
            {
                return false;
            }

            // Selects the method's parameter whose name equals ParameterName.
            parameterSymbol = methodSymbol2.Parameters.SingleOrDefault( s => s.Name == declaration.ParameterName );
            if ( parameterSymbol == null)
            {
                return false;
            }

            return true;
        }

        private static bool TryGetSymbol<TSymbol>( MemberDeclarationInfo declaration, Compilation compilation, out ISymbol symbol )
            where TSymbol : ISymbol
        {
            symbol = null;
            // Parent is cast to a type declaration, so a member whose parent is not one throws
            // InvalidCastException.
            var type = compilation.GetTypeByMetadataName( GetTypeName( (TypeDeclarationInfo) declaration.Parent ) );

            if ( type == null )
            {
                return false;
            }

            // Generic arity is removed from the member name because Roslyn member names carry no
            // type-parameter list.
            var symbols = type.GetMembers( StripGenericParameters( declaration.MemberName ) ).Cast<TSymbol>();

            symbol = symbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool TryGetSymbol( PropertyDeclarationInfo declaration, Compilation compilation, out ISymbol symbol )
        {
            symbol = null;
            var type = compilation.GetTypeByMetadataName( GetTypeName( (TypeDeclarationInfo) declaration.Parent ) );

            if ( type == null )
            {
                return false;
            }

            // In C#, Roslyn names every indexer "this[]", so an indexer declaration, meaning one
            // with parameters, is looked up under that name. Other languages use the declared
            // member name.
            var propertyName = compilation.Language.Equals( "C#" ) && declaration.ParameterCount > 0 ? "this[]" : declaration.MemberName;
            var symbols = type.GetMembers( propertyName ).Cast<IPropertySymbol>();

            // Several indexers can share a name, so when parameters exist the matching overload is
            // chosen by signature.
            if ( declaration.ParameterCount > 0 )
            {
                symbols = symbols.Where( m => HasSameSignatures( m, declaration ) );
            }

            symbol = symbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool TryGetSymbol( MethodDeclarationInfo declaration, Compilation compilation, out ISymbol symbol )
        {
            symbol = null;
            var type = compilation.GetTypeByMetadataName( GetTypeName( (TypeDeclarationInfo) declaration.Parent ) );

            if ( type == null )
            {
                return false;
            }

            var methodName = StripGenericParameters( declaration.MemberName );
            // Roslyn names explicit interface implementations with an interface prefix. For
            // example, InterfaceName "System.IDisposable" with MemberName "Dispose" becomes
            // "System.IDisposable.Dispose".
            if ( !string.IsNullOrEmpty( declaration.InterfaceName ) )
            {
                methodName = declaration.InterfaceName + "." + methodName;
            }

            // Overloads share a name, so each candidate's signature string must equal the
            // declaration's own.
            var symbols = type.GetMembers( methodName ).Cast<IMethodSymbol>().Where( x => HasSameSignatures( x, declaration ) );

            symbol = symbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool HasSameSignatures( ISymbol symbol, DeclarationInfo declaration )
        {
            // The visitor renders the symbol in the same textual form as DeclarationInfo.ToString,
            // and the two strings must match exactly under ordinal comparison.
            var visitor = new DeclarationInfoNameSymbolVisitor();
            symbol.Accept( visitor );

            return declaration.ToString().Equals( visitor.ToString(), StringComparison.Ordinal );
        }

        private static string StripGenericParameters( string memberName )
        {
            // Keeps the text before the first '<', so "Foo<T>" becomes "Foo". A name with no '<',
            // or one starting with '<', is returned unchanged.
            var genericParametersStart = memberName.IndexOf( '<' );
            if ( genericParametersStart > 0 )
            {
                return memberName.Substring( 0, genericParametersStart );
            }

            return memberName;
        }

        private static bool TryGetSymbol( TypeDeclarationInfo declaration, Compilation compilation, out ISymbol symbol )
        {
            symbol = compilation.GetTypeByMetadataName( GetTypeName( declaration ) );
            return symbol != null;
        }

        /// <summary>
        /// Builds the CLR metadata name that GetTypeByMetadataName expects: the namespace and a
        /// dot, then nested type parts joined by '+', each generic part given a backtick arity. For
        /// example, Namespace "N" with TypeName "Outer.Inner&lt;K,V&gt;" yields "N.Outer+Inner`2".
        /// </summary>
        public static string GetTypeName( TypeDeclarationInfo declaration )
        {
            var typeParts = declaration.TypeName.Split( '.' );
            var builder = new StringBuilder();

            // A null namespace adds no prefix, so a type in the global namespace is named by its
            // type parts alone.
            if ( declaration.Namespace != null )
            {
                builder.AppendFormat( declaration.Namespace );
                builder.AppendFormat( "." );
            }

            bool isFirst = true;
            foreach( var typePart in typeParts )
            {
                // Only the first part follows the namespace directly; later parts are nested types
                // and are separated with '+'.
                if ( !isFirst )
                {
                    builder.Append( '+' );
                }
                else
                {
                    isFirst = false;
                }

                var genericParametersStart = typePart.IndexOf( '<' );
                if ( genericParametersStart > 0 )
                {
                    // Arity is one more than the number of commas from the '<' onward, so
                    // "Inner<K,V>" has one comma and gives 2.
                    var parameterCount = typePart.Skip( genericParametersStart ).Count( c => c == ',' ) + 1;
                    builder.AppendFormat( "{0}`{1}", typePart.Substring( 0, genericParametersStart ), parameterCount );
                }
                else
                {
                    builder.Append( typePart );
                }
            }
            
            return builder.ToString();
        }
    }
}
