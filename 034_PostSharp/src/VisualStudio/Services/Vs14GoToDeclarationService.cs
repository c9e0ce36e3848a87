/*
 * Resolves a DeclarationInfo to a Roslyn symbol in the Visual Studio workspace and asks the
 * workspace to navigate to that symbol's definition. Each public entry point first ensures the
 * workspace reference is available, picks the project by assembly name, and gets its compilation.
 * It then dispatches on the declaration kind to a TryGetSymbol overload. The overloads build a
 * metadata type name with GetTypeName, look up the containing type, and select members by name;
 * methods and parameterized properties are also matched by comparing signature strings from
 * DeclarationInfoNameSymbolVisitor.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    internal partial class Vs14GoToDeclarationService : IGoToDeclarationService
    {
        /// <summary>
        /// GetProject reads Value synchronously, so every caller first waits with
        /// WhenAvailableAsync or checks IsAvailable before reaching it.
        /// </summary>
        private AsyncRef<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace> workspace;

        public async Task<bool> GoToDeclarationAsync( DeclarationInfo declaration, CancellationToken cancellationToken )
        {
            // Waiting here is what lets GetProject read the workspace Value without blocking or
            // failing.
            await this.workspace.WhenAvailableAsync(cancellationToken);
            var project = this.GetProject( declaration );
            if ( project == null )
            {
                return false;
            }

            var symbol = await this.TryGetSymbolAsync(declaration, project, cancellationToken);
            if (symbol == null)
            {
                return false;
            }

            var vsWorkspace = await this.workspace.GetValueAsync(cancellationToken);
            // A false result from TryGoToDefinition is passed straight back, so callers see
            // navigation failure the same way as an unresolved symbol.
            return vsWorkspace.TryGoToDefinition(symbol, project, cancellationToken);
        }

        public bool IsGoToDeclarationAvailable( DeclarationInfo declaration )
        {
            if ( !this.workspace.IsAvailable )
            {
                return false;
            }

            Project project = this.GetProject( declaration );
            if ( project == null )
            {
                return false;
            }

            // TryGetCompilation succeeds only when the compilation has already been built, so this
            // check never blocks. It can report false where IsGoToDeclarationAvailableAsync, which
            // builds the compilation, would report true.
            if ( ! project.TryGetCompilation( out var compilation ) )
            {
                return false;
            }

            return this.TryGetSymbol( declaration, compilation ) != null;
        }

        public async Task<bool> IsGoToDeclarationAvailableAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
        {
            await this.workspace.WhenAvailableAsync(cancellationToken);
            Project project = this.GetProject(declaration);
            if (project == null)
            {
                return false;
            }

            ISymbol? symbol = await this.TryGetSymbolAsync(declaration, project, cancellationToken);
            return symbol != null;
        }

        private Project GetProject(DeclarationInfo declaration)
        {
            Solution solution = this.workspace.Value.CurrentSolution;
            if (solution == null)
            {
                TraceUtility.TraceInformation("No current solution.");
                return null;
            }

            // The project's AssemblyName is compared with the declaration's assembly FullName by
            // plain string equality. The first matching project is used, and null means no project
            // matched.
            return solution.Projects.FirstOrDefault(p => p.AssemblyName == declaration.Assembly.FullName);
        }

        private async Task<ISymbol?> TryGetSymbolAsync(DeclarationInfo declaration, Project project, CancellationToken cancellationToken)
        {
            try
            {
                var compilation = await project.GetCompilationAsync(cancellationToken);
                if (compilation == null)
                {
                    return null;
                }

                return this.TryGetSymbol(declaration, compilation);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is turned into a null symbol, so both async callers return false
                // instead of throwing.
                return null;
            }
        }

        private ISymbol? TryGetSymbol(DeclarationInfo declaration, Compilation compilation)
        {
            if (!this.TryGetSymbol(declaration, compilation, out var symbol))
            {
                return null;
            }
            else
            {
                return symbol;
            }
        }

        private bool TryGetSymbol(DeclarationInfo declaration, Compilation compilation, out ISymbol? symbol)
        {
            // Constructors, methods, operators and accessors all resolve through the method
            // overload. Any kind not listed resolves to nothing.
            switch (declaration.Kind)
            {
                case DeclarationKind.Constructor:
                case DeclarationKind.Method:
                case DeclarationKind.Operator:
                case DeclarationKind.Accessor:
                    return TryGetSymbol((MethodDeclarationInfo) declaration, compilation, out symbol);

                case DeclarationKind.Type:
                    return TryGetSymbol((TypeDeclarationInfo) declaration, compilation, out symbol);

                case DeclarationKind.Property:
                    return TryGetSymbol((PropertyDeclarationInfo) declaration, compilation, out symbol);

                case DeclarationKind.Event:
                    // Events and fields go through the generic overload, which takes the first
                    // member with the name and does no signature check.
                    return TryGetSymbol<IEventSymbol>((EventDeclarationInfo) declaration, compilation, out symbol);

                case DeclarationKind.Field:
                    return TryGetSymbol<IFieldSymbol>((FieldDeclarationInfo) declaration, compilation, out symbol);

                case DeclarationKind.Parameter:
                    return this.TryGetSymbol((ParameterDeclarationInfo) declaration, compilation, out symbol);
                default:
                    symbol = null;
                    return false;
            }
        }

        private bool TryGetSymbol(ParameterDeclarationInfo declaration, Compilation compilation, out ISymbol? parameterSymbol)
        {
            parameterSymbol = null;

            // A parameter is found through its parent method's symbol. Any other kind of parent
            // yields false.
            if (!(declaration.Parent is MethodDeclarationInfo methodDeclaration))
            {
                return false;
            }

            if (!TryGetSymbol(methodDeclaration, compilation, out var methodSymbol))
            {
                return false;
            }

            if (!(methodSymbol is IMethodSymbol typedMethodSymbol))
            {
                return false;
            }

            // The parameter is matched by name alone within the resolved method's parameter list.
            parameterSymbol = typedMethodSymbol.Parameters.SingleOrDefault(s => s.Name == declaration.ParameterName);

            if (parameterSymbol == null)
            {
                return false;
            }

            return true;
        }

        private static bool TryGetSymbol<TSymbol>(MemberDeclarationInfo declaration, Compilation compilation, out ISymbol? symbol)
            where TSymbol:ISymbol
        {
            symbol = null;

            // The member's parent is cast to TypeDeclarationInfo to build the containing type's
            // metadata name.
            INamedTypeSymbol containingType = compilation.GetTypeByMetadataName(GetTypeName((TypeDeclarationInfo) declaration.Parent));
            if (containingType == null)
            {
                return false;
            }

            // The generic suffix is removed before the lookup, so "Handler<T>" is searched as
            // "Handler".
            var symbols = containingType.GetMembers(StripGenericParameters(declaration.MemberName)).Cast<TSymbol>();
            symbol = symbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool TryGetSymbol(PropertyDeclarationInfo declaration, Compilation compilation, out ISymbol? symbol)
        {
            symbol = null;

            var containingType = compilation.GetTypeByMetadataName(GetTypeName((TypeDeclarationInfo)declaration.Parent));
            if (containingType == null)
            {
                return false;
            }

            // Roslyn names C# indexer symbols "this[]", so a C# property with parameters is looked
            // up under that name. Other languages, and C# properties without parameters, keep
            // MemberName.
            var propertyName = compilation.Language.Equals("C#") && declaration.ParameterCount > 0 ? "this[]" : declaration.MemberName;
            var symbols = containingType.GetMembers(propertyName).Cast<IPropertySymbol>().Cast<ISymbol>();

            // Parameterized properties may be overloaded, so they are filtered by signature. Plain
            // properties take the first member with the name.
            if (declaration.ParameterCount > 0)
            {
                symbols = symbols.Where(m => HasSameSignatures(m, declaration));
            }

            symbol = symbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool TryGetSymbol(MethodDeclarationInfo declaration, Compilation compilation, out ISymbol? symbol)
        {
            symbol = null;

            var containingType = compilation.GetTypeByMetadataName(GetTypeName((TypeDeclarationInfo)declaration.Parent));
            if (containingType == null)
            {
                return false;
            }

            // Explicit interface implementations are looked up by the qualified name. For example,
            // InterfaceName "System.IDisposable" with MemberName "Dispose" becomes
            // "System.IDisposable.Dispose".
            var methodName = StripGenericParameters(declaration.MemberName);

            if (!string.IsNullOrEmpty(declaration.InterfaceName))
            {
                methodName = declaration.InterfaceName + "." + methodName;
            }

            // Every candidate is filtered by signature, even when the name has a single overload,
            // so a signature-string mismatch means no symbol.
            var candidateSymbols = containingType.GetMembers(methodName).Cast<IMethodSymbol>().Where(x => HasSameSignatures(x, declaration));
            symbol = candidateSymbols.FirstOrDefault();

            return symbol != null;
        }

        private static bool HasSameSignatures(ISymbol symbol, DeclarationInfo declaration)
        {
            var visitor = new DeclarationInfoNameSymbolVisitor();
            symbol.Accept(visitor);
            // The declaration's ToString and the visitor's rendering of the symbol must match
            // exactly under ordinal comparison.
            return declaration.ToString().Equals(visitor.ToString(), StringComparison.Ordinal);
        }

        private static string StripGenericParameters(string memberName)
        {
            // Only an index greater than zero strips, so "Map<K>" becomes "Map". A name without
            // '<', or starting with it, is returned unchanged.
            var buff = memberName.IndexOf('<');
            if (buff > 0)
            {
                return memberName.Substring(0, buff);
            }
            else
            {
                return memberName;
            }
        }

        private static bool TryGetSymbol(TypeDeclarationInfo declaration, Compilation compilation, out ISymbol? symbol)
        {
            symbol = compilation.GetTypeByMetadataName(GetTypeName(declaration));
            return symbol != null;
        }

        /// <summary>
        /// Converts a dotted nesting path into a CLR metadata name for GetTypeByMetadataName. For
        /// example, namespace "N" and TypeName "Outer&lt;T&gt;.Inner&lt;K,V&gt;" give
        /// "N.Outer`1+Inner`2".
        /// </summary>
        public static string GetTypeName(TypeDeclarationInfo declaration)
        {
            string[] shortNames = declaration.TypeName.Split(new[] { '.' });
            var buff = new StringBuilder();

            // A null namespace adds no prefix, so the result is just the type path.
            if (declaration.Namespace != null)
            {
                buff.AppendFormat(declaration.Namespace);
                buff.AppendFormat(".");
            }

            bool first = true;
            foreach (var shortName in shortNames)
            {
                if (!first)
                {
                    // In metadata names a nested type is separated from its container by '+', not
                    // '.'.
                    buff.Append('+');
                }
                else
                {
                    first = false;
                }

                var buff2 = shortName.IndexOf('<');
                if (buff2 > 0)
                {
                    // The arity is the number of commas after '<' plus one. For example,
                    // "Inner<K,V>" has one comma, so arity 2 gives "Inner`2".
                    var count = shortName.Skip(buff2).Count(c => c == ',') + 1;
                    buff.AppendFormat("{0}`{1}", shortName.Substring(0, buff2), count);
                }
                else
                {
                    // A non-generic segment is appended as written.
                    buff.Append(shortName);
                }
            }

            return buff.ToString();
        }
    }
}
