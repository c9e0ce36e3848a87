/*
 * Turns a quick-action request to apply a custom attribute into an ordered list of progress tasks.
 * In solution context the attribute is added through a single XML task. Otherwise it is added by
 * rewriting source code, either in a GlobalAspects file per target project or on one chosen
 * declaration. The parent quick action supplies the attribute's name, namespace, package,
 * arguments, properties and multicast defaults, which reach the tasks through overridable populate
 * methods. SetMulticastOptions turns a MulticastOptions object into property strings, adding
 * target-element and visibility values only when they differ from the parent's defaults. Preview
 * reuses GetTasksAsync with caching and keeps only the enhancers of its transformation tasks.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using Microsoft.CSharp;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Threading;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Recording;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Model.ProjectSystem;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.VisualStudio.Services.Language;
    using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
    using PostSharp.VisualStudio.Services.Locator;
    using PostSharp.VisualStudio.Services.Packages;
    using PostSharp.VisualStudio.Services.QuickAction.Tasks;
    using PostSharp.VisualStudio.Utils;
    using PostSharp.VisualStudio.View.Dialogs;
    using PostSharp.VisualStudio.View.Dialogs.Packages;
    using PostSharp.VisualStudio.View.Wpf;
    using PostSharp.Settings.Wizard;
    using PostSharp.Settings.Wizard.Progress;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    [Immutable]
    public class CustomAttributeQuickActionInstance : QuickActionInstance, IPreviewableQuickActionInstance
    {
        private const string globalAspectsTemplateName = "GlobalAspects";
        /// <summary>
        /// Supplies every attribute detail the tasks use: name, short name, namespace, package,
        /// arguments, properties and multicast defaults.
        /// </summary>
        [Reference] private readonly CustomAttributeQuickAction parent;

        /// <summary>
        /// Awaited only in the namespace-level branch, to check whether an existing GlobalAspects
        /// file is already a document of the current Roslyn solution.
        /// </summary>
        [BackstagePublic] private AsyncRef<Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace> RoslynWorkspace { get; set; }

        [BackstagePublic] protected AsyncRef<ILanguageService> LanguageService { get; private set; }

        [BackstagePublic]
        protected IPackageService PackageService { get; private set; }

        /// <summary>
        /// Provides the package installation tasks and decides whether a preview is possible.
        /// </summary>
        [Reference] private readonly InstallPackageProcess installPackageProcess;

        protected override QuickActionInstanceState CreateState()
        {
            return new CustomAttributeQuickActionInstanceState();
        }

        /// <summary>
        /// The cast holds because CreateState returns this state type; a subclass whose CreateState
        /// returns another type would make this property throw InvalidCastException.
        /// </summary>
        public new CustomAttributeQuickActionInstanceState State => (CustomAttributeQuickActionInstanceState)base.State;
        public CustomAttributeQuickAction Parent => this.parent;

        /// <summary>
        /// Passed unchanged to AddXmlCustomAttributeTask in solution context; only this class and
        /// its subclasses can assign it.
        /// </summary>
        public string XmlAttributeCondition { get; protected set; }

        /// <summary>
        /// Builds one install request for each target project that lacks the parent's package, so
        /// it returns an empty list when every project already has the package.
        /// </summary>
        private async ValueTask<IReadOnlyList<InstallPackageRequest>> GetInstallPackageRequestsAsync(CancellationToken cancellationToken)
        {
            IEnumerable<PsProjectInfo> projects = this.State.TargetProjects;

            // In solution context, an empty project selection means every project in the solution.
            if (this.Context.ContextKind == QuickActionContextKind.Solution && !projects.Any())
            {
                projects = this.Context.Solution.Projects;
            }

            if (projects == null)
            {
                return Array.Empty<InstallPackageRequest>();
            }

            var installPackageRequests = new List<InstallPackageRequest>();

            foreach (var project in projects)
            {
                // Null entries in the project list are skipped rather than rejected.
                if (project == null)
                {
                    continue;
                }

                // Projects are checked one at a time, each with an awaited query that can be
                // cancelled.
                if (!await this.PackageService.IsPackageInstalledAsync(project, this.parent.Package, cancellationToken))
                {
                    installPackageRequests.Add(new InstallPackageRequest(this.parent.Package, project));
                }
            }

            return installPackageRequests;
        }

        /// <summary>
        /// A hidden progress task that collapses each project's node in Solution Explorer.
        /// </summary>
        [Immutable]
        private class CollapseSolutionHierarchyTask : IProgressTask, IHideable
        {
            [BackstagePublic]
            private AsyncRef<IVsSolution> vsSolution;
            public string Caption { get; } = "Collapse Solution hierarchy";
            public bool IsLongRunning { get; }

            public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                var vSolution = await this.vsSolution.GetValueAsync(cancellationToken);
                var provider = await ServiceProviderFactory.GetInitializedProviderAsync(cancellationToken);
                // If the Solution Explorer window cannot be found, the task does nothing and still
                // completes.
                var hierarchyWindow = VsShellUtilities.GetUIHierarchyWindow(provider.SyncServiceProvider,
                    VSConstants.StandardToolWindows.SolutionExplorer);
                if (hierarchyWindow != null)
                {
                    foreach (var hierarchy in DteHelpers.GetAllProjects(vSolution))
                    {
                        this.CollapseHierarchy(hierarchy, VSConstants.VSITEMID_ROOT, hierarchyWindow);
                    }
                }
            }

            /// <summary>
            /// Walks the tree depth first, collapsing a node before visiting its visible children
            /// through first-child and next-sibling links until VSITEMID_NIL. Nodes that are not
            /// expandable end the recursion.
            /// </summary>
            private void CollapseHierarchy(IVsHierarchy hierarchy, uint itemId, IVsUIHierarchyWindow hierarchyWindow)
            {
                if (hierarchy.IsExpandable(itemId))
                {
                    // Despite the method name, the EXPF_CollapseFolder flag makes this call
                    // collapse the node.
                    hierarchyWindow.ExpandItem((IVsUIHierarchy)hierarchy, itemId, EXPANDFLAGS.EXPF_CollapseFolder);
                    for (uint childId = hierarchy.GetFirstVisibleChildId(itemId);
                        childId != VSConstants.VSITEMID_NIL;
                        childId = hierarchy.GetNextVisibleSibling(childId))
                    {
                        this.CollapseHierarchy(hierarchy, childId, hierarchyWindow);
                    }
                }
            }
            public bool IsHidden { get; } = true;
        }

        /// <summary>
        /// Task order follows the list: the Solution Explorer collapse (solution context only),
        /// then package installation tasks, then file and transformation or XML tasks. acceptCache
        /// is passed only to the package process.
        /// </summary>
        public override async Task<IEnumerable<IProgressTask>> GetTasksAsync(bool acceptCache, CancellationToken cancellationToken)
        {
            var tasks = new List<IProgressTask>();

            // Collapse the solution tree.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                tasks.Add(new CollapseSolutionHierarchyTask());
            }

            // Major addition to the task list: packages
            tasks.AddRange(await this.installPackageProcess.GetTasksAsync(acceptCache, cancellationToken));

            // Dictionary.Add in the populate method throws if it produces the same property name
            // twice.
            var attributeProperties = new Dictionary<string, string>();

            this.PopulateAttributeProperties(attributeProperties);

            var attributeArguments = new List<string>();
            this.PopulateAttributeArguments(attributeArguments);

            // Each call resolves the rewriter for the given language and appends exactly one
            // CodeTransformationProgressTask to the shared list.
            async ValueTask AddTransformationTask(AddCustomAttributeSpec spec, string language)
            {
                var enhancer = await RoslynLanguageService.GetLanguageAdapter(language).GetRewriterAsync(spec, cancellationToken);
                
                tasks.Add(new CodeTransformationProgressTask(enhancer));
            }

            // The solution branch adds no code transformation, and it does not use the attribute
            // arguments or the imports.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                var attributeName = this.AttributeName;
                
                var attributeNamespace = this.parent.AttributeNamespace;
                var attributePackageName = this.Parent.Package.Name;

                tasks.Add(new AddXmlCustomAttributeTask(this.Context.Solution, attributeName, attributeNamespace, attributePackageName, attributeProperties, this.XmlAttributeCondition));
            }
            else
            {
                // Common annotator.
                var annotator = new AttributeDescription(this.AttributeShortName,
                    attributeProperties.ToImmutableDictionary(),
                    attributeArguments.ToImmutableList(),
                    this.GetImports().ToImmutableList());


                // Namespace-level handling applies when the context is not a declaration, or when
                // the declaration is itself a namespace.
                if (this.Context.ContextKind != QuickActionContextKind.Declaration ||
                    this.Context.CodeElement.Kind == CodeElementKind.Namespace /* the special case for package files */)
                {
                    // Namespace-level invocation.
                    foreach (var project in this.Context.TargetProjects)
                    {
                        var languageAdapter = RoslynLanguageService.GetLanguageAdapter(project.Language);

                        // Projects whose language has no adapter get no tasks.
                        if (languageAdapter != null)
                        {
                            // Generate file path.
                            var globalAspectsFileName = Path.ChangeExtension(globalAspectsTemplateName,
                                languageAdapter.SourceCodeFileExtension);

                            var globalAspectsFilePath = Path.Combine(Path.GetDirectoryName(project.FilePath),
                                globalAspectsFileName);

                            // Create the file if it does not exist.
                            if (File.Exists(globalAspectsFilePath))
                            {
                                var roslynWorkspace = await this.RoslynWorkspace.GetValueAsync(cancellationToken);

                                if (!roslynWorkspace.CurrentSolution.GetDocumentIdsWithFilePath(globalAspectsFilePath).Any())
                                {
                                    // The file exists on disk but is not part of the solution.
                                    var includeTask = new IncludeFileTask(project.DteProject, globalAspectsFilePath);
                                    tasks.Add(includeTask);
                                }
                            }
                            else
                            {
                                // Only the file name is passed here, while the include and open
                                // tasks receive the full path.
                                var createFileTask = new CreateFileTask(project.DteProject, globalAspectsFileName);
                                tasks.Add(createFileTask);
                            }

                            // The open task is added in every case, after any include or create
                            // task for the same file.
                            var openFileTask = new OpenFileTask(project.DteProject, globalAspectsFilePath);
                            tasks.Add(openFileTask);

                            // Transformation for namespace invocation must be namespace-level.
                            await AddTransformationTask(new AddCustomAttributeSpec(globalAspectsFilePath, globalAspectsFileName, annotator, project.Name), project.Language);
                        }
                    }
                }
                else
                {
                    // Declaration-level invocation.
                    var declarationPath = this.Context.CodeElement.FullName;
                    // A single transformation in the context's language, addressed by the
                    // element's full name and carrying the element itself.
                    await AddTransformationTask(new AddCustomAttributeSpec(declarationPath, annotator, this.Context.CodeElement), this.Context.Language);
                }
            }

            return tasks;
        }

        public virtual string AttributeShortName => this.parent.AttributeShortName;

        public virtual string AttributeName => this.parent.AttributeName;

        /// <summary>
        /// By default imports only the parent's attribute namespace; subclasses can override this
        /// to add more.
        /// </summary>
        public virtual IEnumerable<string> GetImports()
        {
            var usings = new[] { this.parent.AttributeNamespace };
            return usings;
        }





        /// <summary>
        /// Only solution context adds a wizard process, and a single process is returned directly.
        /// With no process, the base class's interface is used.
        /// </summary>
        public override IWizardProcess GetUserInterface()
        {
            var processes = new List<IWizardProcess>();

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                processes.Add(new SolutionLevelWizardProcess(this));
            }

            if (processes.Count == 1)
            {
               return processes.First();
            }
            else if (processes.Count > 1)
            {
                return new CompositeProgressProcess(processes.ToArray());
            }
            else
            {
                return base.GetUserInterface();
            }
        }

        /// <summary>
        /// Preview is offered only when the install process reports that no package must be
        /// installed.
        /// </summary>
        public async ValueTask<bool> IsPreviewSupportedAsync(CancellationToken cancellationToken)
        {
            return !await this.installPackageProcess.MustInstallAnyPackageAsync(cancellationToken);
        }

        /// <summary>
        /// Builds the full task list with caching allowed, then keeps the enhancer of each
        /// CodeTransformationProgressTask. Include, create, open and XML tasks are discarded.
        /// </summary>
        public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync(CancellationToken cancellationToken)
        {
            var rewriters = new List<ICodeEnhancer>();
            foreach (var progressTask in await this.GetTasksAsync(true, cancellationToken))
            {
                if (progressTask is CodeTransformationProgressTask transformationTask)
                {
                    rewriters.Add(transformationTask.Enhancer);
                }
            }

            return rewriters;
        }




        /// <summary>
        /// Copies the parent's arguments in their order; subclasses can override this to add or
        /// replace arguments.
        /// </summary>
        protected virtual void PopulateAttributeArguments(ICollection<string> arguments)
        {
            foreach (var argument in this.parent.AttributeArguments)
            {
                arguments.Add(argument);
            }
        }

        /// <summary>
        /// Copies the parent's properties. Add throws if the target already holds one of the same
        /// keys.
        /// </summary>
        protected virtual void PopulateAttributeProperties(IDictionary<string, string> properties)
        {
            foreach (var pair in this.parent.AttributeProperties)
            {
                properties.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Emits general options first. Type visibility is emitted only at namespace level, using
        /// the same test as GetTasksAsync, while method visibility is always considered.
        /// </summary>
        protected void SetMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderGeneralMulticastOptions(source, target);

            if (this.Context.ContextKind != QuickActionContextKind.Declaration ||
                this.Context.CodeElement.Kind == CodeElementKind.Namespace /* the special case for package files */)
            {
                this.RenderTypeVisibilityOptions(source, target);
            }

            this.RenderMethodVisibilityOptions(source, target);
        }

        private void RenderGeneralMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            if (this.Context.ContextKind == QuickActionContextKind.Declaration &&
                this.Context.CodeElement.Kind == CodeElementKind.Namespace /* the special case for package files */)
            {
                // The value includes its own quotes as a source string literal. For example,
                // TargetNamespace A.B gives "A.B.*", which limits targets to types in that
                // namespace.
                target.Add("AttributeTargetTypes", $@"""{source.TargetNamespace}.*""");
            }

            // Starts from Default and ORs in each selected element kind. The value is written only
            // when the result differs from the parent's MulticastTargets, so matching the default
            // adds nothing.
            MulticastTargets targets = MulticastTargets.Default; 

            if (source.IncludeNormalMethod)
            {
                targets |= MulticastTargets.Method;
            }

            if (source.IncludeStaticConstructor)
            {
                targets |= MulticastTargets.StaticConstructor;
            }

            if (source.IncludeInstanceConstructor)
            {
                targets |= MulticastTargets.InstanceConstructor;
            }

            if (targets != this.parent.MulticastTargets)
            {
                target.Add("AttributeTargetElements", EnumHelper.FormatValue((int)targets, typeof(MulticastTargets), this.Context.ContextKind != QuickActionContextKind.Solution));
            }

          
        }

        private void RenderTypeVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderVisibilityOptions("AttributeTargetTypeAttributes", source.TypeVisibility,
                this.parent.MulticastDefaultTypeAttributes, target);
        }

        /// <summary>
        /// Builds flags from the four visibility choices and compares them with just the visibility
        /// bits of the default. Non-visibility flags in the default therefore never force a
        /// property to be written.
        /// </summary>
        private void RenderVisibilityOptions(string attributeName, MemberVisibility visibility, MulticastAttributes defaultAttributes, IDictionary<string, string> target)
        {
            MulticastAttributes attributes = MulticastAttributes.Default;

            if (visibility.IncludePublic)
            {
                attributes |= MulticastAttributes.Public;
            }

            if (visibility.IncludeInternal)
            {
                attributes |= MulticastAttributes.Internal;
            }

            if (visibility.IncludeProtected)
            {
                attributes |= MulticastAttributes.Protected;
            }

            if (visibility.IncludePrivate)
            {
                attributes |= MulticastAttributes.Private;
            }

            if (attributes != (defaultAttributes & MulticastAttributes.AnyVisibility))
            {
                // The last argument of FormatValue is true outside solution context, so the
                // formatted flag text can depend on whether it goes into source code or XML.
                target.Add(attributeName,
                    EnumHelper.FormatValue((int)attributes, typeof(MulticastAttributes), this.Context.ContextKind != QuickActionContextKind.Solution));
            }
        }

        private void RenderMethodVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            // Method visibility goes to AttributeTargetMemberAttributes and is compared with the
            // parent's default member attributes.
            this.RenderVisibilityOptions("AttributeTargetMemberAttributes", source.MethodVisibility,
                this.parent.MulticastDefaultMemberAttributes, target);
        }
    }
}
