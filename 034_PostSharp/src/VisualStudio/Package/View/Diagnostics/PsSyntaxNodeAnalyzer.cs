/*
 * Reports quick-action diagnostics in the editor through Roslyn's analyzer pipeline. The
 * constructor fills the MEF imports from Visual Studio's composition service, turns each
 * diagnostic from DiagnosticProvider into a descriptor, and indexes the diagnostics by the symbol
 * kinds their multicast targets cover. Initialize then registers one symbol action for exactly
 * those kinds. For each symbol it is given, AnalyzeSymbol runs the filter evaluator for every
 * diagnostic listed under that symbol's kind. It reports each eligible diagnostic at the
 * identifier of the symbol's first declaration.
 */
namespace PostSharp.VisualStudio.Package.View.Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using System.Linq;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;
    using Microsoft.CodeAnalysis.CSharp.Syntax;
    using Microsoft.CodeAnalysis.Diagnostics;
    using Microsoft.VisualStudio.ComponentModelHost;

    using PostSharp.Extensibility;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.Package.Services;
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public class PsSyntaxNodeAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Filled by SatisfyImportsOnce in the constructor; it must be set before the descriptor
        /// loop reads it.
        /// </summary>
        [Import]
        DiagnosticProvider diagnosticProvider;

        [Import]
        private RoslynQuickActionFilterEvaluator filterEvaluator;

        /// <summary>
        /// Maps each diagnostic to the descriptor built for it, so AnalyzeSymbol can look up the
        /// descriptor when it reports that diagnostic.
        /// </summary>
        readonly Dictionary<IQuickActionDiagnostic, DiagnosticDescriptor> diagnosticDescriptors =
            new Dictionary<IQuickActionDiagnostic, DiagnosticDescriptor>();

        /// <summary>
        /// Lists the diagnostics to evaluate for each symbol kind; a diagnostic whose targets cover
        /// several kinds appears in several lists.
        /// </summary>
        readonly Dictionary<SymbolKind, List<IQuickActionDiagnostic>> diagnosticsBySymbolKind =
            new Dictionary<SymbolKind, List<IQuickActionDiagnostic>>();

        private ImmutableArray<DiagnosticDescriptor> supportedDiagnostics;

        private SymbolKind[] symbolKindsOfInterest;

        public PsSyntaxNodeAnalyzer()
        {
            var compositionService =
                (IComponentModel)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel));

            // Imports are satisfied before the loop below because the loop reads
            // diagnosticProvider.
            AttributedModelServices.SatisfyImportsOnce(compositionService.DefaultCompositionService, this);

            for (int i = 0; i < diagnosticProvider.Diagnostics.Count; i++)
            {
                var diagnostic = this.diagnosticProvider.Diagnostics[i];

                // Every descriptor uses the category "PostSharp" and is enabled by default;
                // Dictionary.Add throws if the same diagnostic object appears twice in the
                // provider's list.
                this.diagnosticDescriptors.Add( 
                            diagnostic, 
                            new DiagnosticDescriptor(diagnostic.Id, diagnostic.Title, diagnostic.MessageFormat,
                                "PostSharp", ConvertSeverity(diagnostic.Severity), 
                                isEnabledByDefault: true));

                // A rule targeting Field | Property, for example, is added to both the Field list
                // and the Property list.
                DecomposeMulticastTarget(diagnostic.AcceptableTargets, syntaxKind =>
                             {
                                 List<IQuickActionDiagnostic> diagnostics;
                                 if (!this.diagnosticsBySymbolKind.TryGetValue(syntaxKind, out diagnostics))
                                 {
                                     diagnostics = new List<IQuickActionDiagnostic>();
                                     this.diagnosticsBySymbolKind.Add(syntaxKind, diagnostics);
                                 }

                                 diagnostics.Add(diagnostic);
                             });
            }

            // Both arrays are built once here, so SupportedDiagnostics and the kinds registered in
            // Initialize always match the provider's list at construction time.
            this.supportedDiagnostics = ImmutableArray.Create(this.diagnosticDescriptors.Values.ToArray());

            this.symbolKindsOfInterest = this.diagnosticsBySymbolKind.Keys.ToArray();
        }

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => this.supportedDiagnostics;

        private void AnalyzeSymbol(SymbolAnalysisContext symbolContext)
        {
            List<IQuickActionDiagnostic> diagnostics;
            // Symbols whose kind has no registered diagnostics are skipped.
            if (!this.diagnosticsBySymbolKind.TryGetValue(symbolContext.Symbol.Kind, out diagnostics))
            {
                return;
            }

            // A symbol without declaring syntax has no source tree to analyze, so nothing is
            // reported for it.
            if (symbolContext.Symbol.DeclaringSyntaxReferences.Length == 0)
            {
                return;
            }

            // Uses the tree of the first declaration, the same one GetSyntaxNodeLocation reads,
            // when a symbol such as a partial type has several declarations.
            var semanticModel = symbolContext.Compilation.GetSemanticModel(symbolContext.Symbol.DeclaringSyntaxReferences[0].SyntaxTree);

            var roslynContext = new RoslynContext(symbolContext.Symbol, semanticModel, null);

            foreach (var diagnostic in diagnostics)
            {
                if (this.filterEvaluator.IsEligible(roslynContext, diagnostic, symbolContext.CancellationToken))
                {
                    var symbolLocation = GetSyntaxNodeLocation(symbolContext.Symbol);
                    // Only a symbol whose declaring node has a recognized identifier gets a
                    // diagnostic; for any other node no location is found, so nothing is reported.
                    if (symbolLocation != null)
                    {
                        var roslynDiagnostic = Diagnostic.Create(this.diagnosticDescriptors[diagnostic], symbolLocation, diagnostic.GetMessageArguments(roslynContext));
                        symbolContext.ReportDiagnostic(roslynDiagnostic);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the location of the declaration's identifier token, so the diagnostic underlines
        /// only the name and not the whole declaration.
        /// </summary>
        private static Location GetSyntaxNodeLocation(ISymbol symbol)
        {
            var syntaxNode = symbol.DeclaringSyntaxReferences[0].GetSyntax();

            switch ((SyntaxKind)syntaxNode.CSharpKind())
            {
                case SyntaxKind.MethodDeclaration:
                    var methodSyntax = (MethodDeclarationSyntax)syntaxNode;
                    var methodIdentifier = methodSyntax.Identifier;
                    return methodIdentifier.GetLocation();

                case SyntaxKind.PropertyDeclaration:
                    var propertySyntax = (PropertyDeclarationSyntax)syntaxNode;
                    var propertyIdentifier = propertySyntax.Identifier;
                    return propertyIdentifier.GetLocation();

                case SyntaxKind.ConstructorDeclaration:
                    var constructorSyntax = (ConstructorDeclarationSyntax)syntaxNode;
                    var constructorIdentifier = constructorSyntax.Identifier;
                    return constructorIdentifier.GetLocation();

                case SyntaxKind.Parameter:
                    var parameterSyntax = (ParameterSyntax)syntaxNode;
                    var parameterIdentifier = parameterSyntax.Identifier;
                    return parameterIdentifier.GetLocation();

                // Field symbols declare through a variable declarator, so a field diagnostic lands
                // on that variable's name.
                case SyntaxKind.VariableDeclarator:
                    var variableSyntax = (VariableDeclaratorSyntax)syntaxNode;
                    var variableIdentifier = variableSyntax.Identifier;
                    return variableIdentifier.GetLocation();

                case SyntaxKind.EventDeclaration:
                    var eventSyntax = (EventDeclarationSyntax)syntaxNode;
                    var eventIdentifier = eventSyntax.Identifier;
                    return eventIdentifier.GetLocation();

                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumDeclaration:
                    var typeSyntax = (BaseTypeDeclarationSyntax)syntaxNode;
                    return typeSyntax.Identifier.GetLocation();

                case SyntaxKind.DelegateDeclaration:
                    var delegateSyntax = (DelegateDeclarationSyntax)syntaxNode;
                    return delegateSyntax.Identifier.GetLocation();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps the PostSharp severity to Roslyn's: Error and Fatal become Error, Warning stays
        /// Warning, and Debug and Info become Info.
        /// </summary>
        private static DiagnosticSeverity ConvertSeverity( SeverityType severityType )
        {
            switch (severityType)
            {
                case SeverityType.Error:
                case SeverityType.Fatal:
                    return DiagnosticSeverity.Error;

                case SeverityType.Warning:
                    return DiagnosticSeverity.Warning;

                case SeverityType.Debug:
                case SeverityType.Info:
                    return DiagnosticSeverity.Info;

                default:
                    // Every other severity value is reported as Hidden.
                    return DiagnosticSeverity.Hidden;
            }
        }

        /// <summary>
        /// Calls the action once for each symbol kind the multicast flags cover; any type flag maps
        /// to NamedType.
        /// </summary>
        private static void DecomposeMulticastTarget( MulticastTargets flags, Action<SymbolKind> action )
        {
            if ((flags & (MulticastTargets.Class | MulticastTargets.Delegate | MulticastTargets.Enum | MulticastTargets.Interface | MulticastTargets.Struct)) != 0)
            {
                action(SymbolKind.NamedType);
            }
            // The constructor flags map to Method only when Method itself is not set, so
            // InstanceConstructor | Method gives one Method entry rather than two.
            if ((flags & (MulticastTargets.StaticConstructor | MulticastTargets.InstanceConstructor)) != 0 && (flags & MulticastTargets.Method) == 0)
            {
                action(SymbolKind.Method);
            }
            if ((flags & MulticastTargets.Event) != 0)
            {
                action(SymbolKind.Event);
            }
            if ((flags & MulticastTargets.Field) != 0)
            {
                action(SymbolKind.Field);
            }
            if ((flags & MulticastTargets.Method) != 0)
            {
                action(SymbolKind.Method);
            }
            if ((flags & MulticastTargets.Parameter) != 0)
            {
                action(SymbolKind.Parameter);
            }
            if ((flags & MulticastTargets.Property) != 0)
            {
                action(SymbolKind.Property);
            }
        }

        public override void Initialize(AnalysisContext context)
        {
            // Registers one symbol action for every kind gathered in the constructor; with no
            // diagnostics the kind list is empty.
            context.RegisterSymbolAction(this.AnalyzeSymbol, this.symbolKindsOfInterest);
        }
    }
}
