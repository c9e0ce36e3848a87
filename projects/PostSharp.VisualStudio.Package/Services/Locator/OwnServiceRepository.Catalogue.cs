/*
 * Builds the contract-to-implementation map for the package's service repository. It creates a
 * separate repository instance, registers each implementation type under every contract it serves,
 * and returns that instance's Catalogue, keyed by contract with a list of implementation types as
 * each value. A local Export helper spreads one implementation over several contracts. The
 * quick-action rules are registered in two loops, and the aggregatable rules are also registered
 * under their abstract base.
 */
using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Caching;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Xaml;
using PostSharp.VisualStudio.Services.QuickInfo;
using PostSharp.VisualStudio.Services.SolutionOptions;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.Markers;

namespace PostSharp.VisualStudio.Services.Locator
{
    // The catalogue that [OwnExport] builds at build time and the repository's aspect brings at run time, both lost
    // with the weaving (no class keeps its mark): for each contract that the package's code imports or looks up, the
    // one built class that implements it (the pairs the older lines' [Export] marks name). A class exported under
    // several contracts is one instance for all of them.
    public partial class OwnServiceRepository
    {
        /// <summary>
        /// Registration runs on a fresh local instance rather than on RunTimeInstance, so only that
        /// instance's Catalogue is filled. The instance is dropped once its map is returned.
        /// </summary>
        private static Dictionary<Type, List<Type>> CreateOwnCatalogue()
        {
            var repository = new OwnServiceRepository();

            // Makes one RegisterService call per listed contract, in the order given, all with the
            // same implementation type. For example, Export(WorkspaceService, IWorkspaceService,
            // IWorkspacePublishingService) registers WorkspaceService twice, under two keys. With
            // no contract types it registers nothing.
            void Export( Type implementationType, params Type[] contractTypes )
            {
                foreach ( var contractType in contractTypes )
                {
                    repository.RegisterService( contractType, implementationType );
                }
            }

            // Several implementations share IAsyncAutoStartService below: SolutionWatcher,
            // SolutionOptions, BuildEventsObserver and TextMarkerManager.
            // MetricsPersistenceService instead goes under IAutoStartService.
            Export( typeof(WorkspaceService), typeof(IWorkspaceService), typeof(IWorkspacePublishingService) );
            Export( typeof(SolutionWatcher), typeof(IAsyncAutoStartService) );
            // The class is qualified by its namespace because the imported namespace
            // PostSharp.VisualStudio.Services.SolutionOptions has the same name as the class.
            Export( typeof(SolutionOptions.SolutionOptions), typeof(ISolutionOptions), typeof(IAsyncAutoStartService) );
            // Naming the concrete class as one of its own contracts lets it be looked up by class
            // as well as by interface. RoslynLanguageService, RoslynContextFactory,
            // RoslynQuickActionFilterEvaluator, QuickActionProvider and ToolWindowManager follow
            // the same pattern.
            Export( typeof(BuildEventsObserver), typeof(IAsyncAutoStartService), typeof(BuildEventsObserver) );
            Export( typeof(TextMarkerManager), typeof(IAsyncAutoStartService) );
            Export( typeof(MetricsPersistenceService), typeof(IAutoStartService) );
            Export( typeof(OptionsService), typeof(IOptionsService) );
            Export( typeof(AdvancedOptions), typeof(IAdvancedOptions) );
            Export( typeof(DebuggerOptions), typeof(IDebuggerOptions) );
            Export( typeof(CodeEditorOptions), typeof(IEditorOptions) );
            Export( typeof(LearningHubOptions), typeof(ILearningHubOptions) );
            Export( typeof(AspectExplorerOptions), typeof(IAspectExplorerOptions) );
            Export( typeof(LicensingService), typeof(ILicensingService) );
            Export( typeof(RoslynLanguageService), typeof(ILanguageService), typeof(RoslynLanguageService) );
            Export( typeof(RoslynCodeParsingService), typeof(ICodeParsingService) );
            Export( typeof(RoslynContextFactory), typeof(IQuickActionContextFactory), typeof(RoslynContextFactory) );
            // AddConstraintActionDiagnosticActionRule's parameterless constructor looks up this
            // contract, IQuickActionContextFilterEvaluator, through RunTimeInstance.GetService.
            Export( typeof(RoslynQuickActionFilterEvaluator), typeof(IQuickActionContextFilterEvaluator), typeof(RoslynQuickActionFilterEvaluator) );
            Export( typeof(QuickActionProvider), typeof(QuickActionProvider) );
            Export( typeof(QuickActionVisibilityManager), typeof(IQuickActionVisibilityManager) );
            Export( typeof(LoggingProfileRepository), typeof(ILoggingProfileRepository) );
            Export( typeof(AddAspectService), typeof(IAddAspectService) );
            // AddPostSharpService's constructor fetches IPackageService and IWorkspaceService from
            // the run-time repository, and both contracts are registered in this list.
            Export( typeof(AddPostSharpService), typeof(IAddPostSharpService) );
            Export( typeof(PackageService), typeof(IPackageService) );
            Export( typeof(NuGetService), typeof(INuGetService) );
            // NuGet3Adapter is the only INugetAdapter registered here. NuGetService collects every
            // INugetAdapter with GetServicesAsync before it begins initializing.
            Export( typeof(NuGet3Adapter), typeof(INugetAdapter) );
            Export( typeof(DocumentTable), typeof(IDocumentTable) );
            Export( typeof(Vs14GoToDeclarationService), typeof(IGoToDeclarationService) );
            Export( typeof(IdeService), typeof(IIdeService) );
            Export( typeof(ThemeService), typeof(IThemeService) );
            Export( typeof(ToolWindowManager), typeof(ToolWindowManager) );
            Export( typeof(AssistantService), typeof(IAssistantService) );
            Export( typeof(AssistantVisibilityManager), typeof(IAssistantVisibilityManager) );
            Export( typeof(QuickInfoContentProvider), typeof(IQuickInfoContentProvider) );

            // The quick-action catalogue's rules (the provider, the analyzer and the code fixes import them all); the
            // aggregatable ones also under their base, which the "make aggregatable" rule imports.
            foreach ( var rule in new[]
                      {
                          typeof(NumberContractQuickActionDiagnosticActionRule), typeof(StringContractQuickActionDiagnosticActionRule),
                          typeof(NotEmptyContractQuickActionDiagnosticActionRule), typeof(RequiredContractQuickActionDiagnosticActionRule),
                          typeof(CacheActionDiagnosticActionRule), typeof(LogActionDiagnosticActionRule),
                          typeof(NotifyPropertyChangedActionDiagnosticActionRule), typeof(MemberRelationshipActionDiagnosticActionRule),
                          typeof(ActionRuleAggregatableActionDiagnosticActionRule), typeof(ChildFieldTypeRuleActionRule),
                          typeof(LockActionDiagnosticActionRule), typeof(ThreadSafetyPolicyActionRule), typeof(BackgroundMethodActionDiagnostic),
                          typeof(DispatchedActionDiagnostic), typeof(DeadlockDetectionActionDiagnostic),
                          typeof(AddConstraintActionDiagnosticActionRule), typeof(InternalConstraintActionDiagnostic),
                          typeof(ComponentInternalConstraintActionDiagnostic), typeof(InternalImplementConstraintActionDiagnostic),
                          typeof(ProtectedConstraintActionDiagnostic), typeof(DependencyPropertyDiagnosticActionRule)
                      } )
            {
                // Each rule in the first array is registered only under IQuickActionRule.
                // ActionRuleAggregatableActionDiagnosticActionRule is one of them, and its
                // constructor enumerates the aggregatable base contract registered in the next
                // loop.
                Export( rule, typeof(IQuickActionRule) );
            }

            // These four rules derive from AggregatableAttributeQuickActionDiagnosticActionRule,
            // so they are registered under that base as well as under IQuickActionRule.
            foreach ( var rule in new[]
                      {
                          typeof(ThreadingModelActionDiagnosticActionRule), typeof(DisposableActionDiagnosticActionRule),
                          typeof(EditableObjectActionDiagnosticActionRule), typeof(RecordableActionDiagnosticActionRule)
                      } )
            {
                // The base-class registration is what the "make aggregatable" rule reads with
                // GetServices to fill its AggregatableAttributes list. A rule left out of this
                // loop would not add its attribute names to that list, so its attribute would not
                // be part of that rule's exclusion filter.
                Export( rule, typeof(IQuickActionRule), typeof(AggregatableAttributeQuickActionDiagnosticActionRule) );
            }

            // Returns the map built on the local instance.
            return repository.Catalogue;
        }
    }
}
