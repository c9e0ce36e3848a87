/*
 * Turns a custom-attribute quick action into an ordered list of progress tasks. First comes an
 * optional Solution Explorer collapse. Then come package installations for projects that lack the
 * parent's package. Last, either an XML custom attribute for the whole solution, or code rewriters
 * that insert the attribute into a per-project global aspects file or directly onto the selected
 * declaration. Preview reuses the same task list, keeps only its code transformations, and is
 * offered only when no package must be installed. Multicast helpers turn the user's target and
 * visibility choices into attribute properties, writing only values that differ from the parent's
 * defaults.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings;
    using PostSharp.Settings.Wizard;
    using PostSharp.Settings.Wizard.Progress;
    using PostSharp.VisualStudio.Model.ProjectSystem;
    using PostSharp.VisualStudio.Services.Language;
    using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
    using PostSharp.VisualStudio.Services.Locator;
    using PostSharp.VisualStudio.Services.Packages;
    using PostSharp.VisualStudio.Services.QuickAction.Tasks;
    using PostSharp.VisualStudio.Utils;
    using PostSharp.VisualStudio.View.Dialogs;
    using PostSharp.VisualStudio.View.Dialogs.Packages;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Task = System.Threading.Tasks.Task;

    /// <summary>
    /// Base class of quick actions that apply a custom attribute.
    /// </summary>
    [Immutable]
    public class CustomAttributeQuickActionInstance : QuickActionInstance, IPreviewableQuickActionInstance
    {
        /// <summary>
        /// Initializes a new <see cref="CustomAttributeQuickActionInstance" />.
        /// </summary>
        /// <param name="parent"></param>
        public CustomAttributeQuickActionInstance( CustomAttributeQuickAction parent, QuickActionContext context )
            : base( parent, context )
        {
            this.parent = parent;
            // The request builder is handed over as a delegate, so the list of projects needing
            // the package is computed whenever the process invokes it, from the State and
            // PackageService values current at that moment rather than at construction.
            this.installPackageProcess = new InstallPackageProcess( this.GetInstallPackageRequestsAsync, this.PackageService );
        }

        /// <summary>
        /// Base name only; the extension comes from each project's language adapter. With an
        /// adapter whose extension is ".cs", Path.ChangeExtension yields "GlobalAspects.cs".
        /// </summary>
        private const string globalAspectsTemplateName = "GlobalAspects";

        [Reference]
        private readonly CustomAttributeQuickAction parent;

        [Reference]
        private readonly InstallPackageProcess installPackageProcess;

        public CustomAttributeQuickAction Parent => this.parent;

        [Import]
        protected AsyncRef<ILanguageService> LanguageService { get; private set; }


        [Import]
        [Reference]
        protected IPackageService PackageService { get; private set; }


        /// <summary>
        /// Gets the attribute condition. This condition will appear in the custom XML element.
        /// </summary>
        public string XmlAttributeCondition { get; protected set; }

        /// <summary>
        /// Supplies the derived state type, which is what lets the State property below cast
        /// base.State without failing.
        /// </summary>
        protected override QuickActionInstanceState CreateState()
        {
            return new CustomAttributeQuickActionInstanceState();
        }

        public new CustomAttributeQuickActionInstanceState State
            => (CustomAttributeQuickActionInstanceState)base.State;

        /// <summary>
        /// In solution context with no explicitly chosen target projects, every project of the
        /// solution is considered. Null and unsupported projects are skipped, and a request is
        /// produced only for projects where the parent's package is not yet installed. A null
        /// project list yields an empty array.
        /// </summary>
        private async ValueTask<IReadOnlyList<InstallPackageRequest>> GetInstallPackageRequestsAsync( CancellationToken cancellationToken )
        {
            IEnumerable<PsProjectInfo> targetProjects = this.State.TargetProjects;

            if ( this.Context.ContextKind == QuickActionContextKind.Solution && !targetProjects.Any() )
            {
                targetProjects = this.Context.Solution.Projects;
            }

            if ( targetProjects == null )
            {
                return Array.Empty<InstallPackageRequest>();
            }

            List<InstallPackageRequest> installPackageRequests = new List<InstallPackageRequest>();

            foreach ( PsProjectInfo project in targetProjects )
            {
                if ( project == null || !project.IsSupported )
                {
                    continue;
                }

                if ( !await this.PackageService.IsPackageInstalledAsync( project, this.parent.Package, cancellationToken ) )
                {
                    installPackageRequests.Add( new InstallPackageRequest( this.parent.Package, project ) );
                }
            }

            return installPackageRequests;
        }

        /// <summary>
        /// Task order is significant and is kept by appending in sequence: hierarchy collapse, then
        /// package installs, then the attribute work. For each global aspects file, the create,
        /// include or open task is placed before the rewriter that edits that file.
        /// </summary>
        [MainThreadPerformance]
        public override async Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken )
        {
            var languageService = await this.LanguageService.GetValueAsync( cancellationToken );

            var tasks = new List<IProgressTask>();

            // Captures languageService and cancellationToken. Each rewriter is wrapped in a
            // CodeTransformationProgressTask, which is the task type GetCodeRewritersAsync later
            // filters for.
            async ValueTask AddRewriterAsync( AddCustomAttributeSpec spec, PsProjectInfo project )
            {
                var rewriter = await languageService.GetLanguageAdapter( project ).GetRewriterAsync( spec, cancellationToken );
                tasks.Add( new CodeTransformationProgressTask( rewriter ) );
            }

            // Solution-wide actions and shared projects touch many project nodes, so a hidden
            // collapse task is queued first.
            if ( this.Context.ContextKind == QuickActionContextKind.Solution ||
                 this.Context.Project.IsShared )
            {
                var collapseSolutionHierachyTask = new CollapseSolutionHierarchyTask();
                tasks.Add( collapseSolutionHierachyTask );
            }

            // acceptCache is passed straight through, so a preview call can reuse previously
            // computed install tasks.
            tasks.AddRange( await this.installPackageProcess.GetTasksAsync( acceptCache, cancellationToken ) );

            // Both collections are filled through virtual hooks so subclasses can add to them. The
            // XML branch receives only the properties; the arguments are used only in the code
            // branch.
            var properties = new Dictionary<string, string>();
            this.PopulateAttributeProperties( properties );

            var arguments = new List<string>();
            this.PopulateAttributeArguments( arguments );

            if ( this.Context.ContextKind == QuickActionContextKind.Solution )
            {
                tasks.Add(
                    new AddXmlCustomAttributeTask(
                        this.Context.Solution,
                        this.AttributeName,
                        this.parent.AttributeNamespace,
                        this.parent.Package.Name,
                        properties,
                        this.XmlAttributeCondition ) );
            }
            else
            {
                // The final null argument is passed as is. Imports come from GetImports, which by
                // default is just the parent's attribute namespace.
                var description = new AttributeDescription(
                    this.AttributeShortName,
                    properties.ToImmutableDictionary(),
                    arguments.ToImmutableList(),
                    this.GetImports().ToImmutableList(),
                    null );

                // Anything other than a plain declaration, including a namespace, is handled by
                // writing an assembly-level attribute into each target project's global aspects
                // file. For a namespace, RenderGeneralMulticastOptions narrows it with an
                // AttributeTargetTypes filter.
                if ( this.Context.ContextKind != QuickActionContextKind.Declaration ||
                     this.Context.CodeElement.Kind == CodeElementKind.Namespace )
                {
                    // Foreach all targetted projects
                    foreach ( var project in this.Context.TargetProjects )
                    {
                        // The DTE code model reports its language as a GUID string, which selects
                        // the adapter. A project with no adapter gets neither a file task nor a
                        // rewriter.
                        var codeLanguage = project.DteProject.CodeModel.Language;
                        var adapter = languageService.GetLanguageAdapter( new Guid( codeLanguage ) );
                        if (adapter == null)
                        {
                            continue;
                        }

                        var fileName = Path.ChangeExtension( globalAspectsTemplateName, adapter.SourceCodeFileExtension );
                        // The file is placed in the directory that contains the project file.
                        var fullPath = Path.Combine( Path.GetDirectoryName( project.DteProject.FullName ), fileName );
                        // Three outcomes: file on disk and listed in the project, so it is opened;
                        // on disk but not listed, so it is included; not on disk, so it is
                        // created.
                        if ( File.Exists( fullPath ) )
                        {
                            // Look up fileName in project items and possibly include it
                            bool reuseExisting = false;
                            // DTE ProjectItems is 1-based, hence the loop from 1 through Count
                            // inclusive. Only top-level items are searched, and names are compared
                            // case-insensitively.
                            for ( var i = 1; i <= project.DteProject.ProjectItems.Count; ++i )
                            {
                                var item = project.DteProject.ProjectItems.Item( i );
                                if ( string.Equals( item.Name, fileName, StringComparison.InvariantCultureIgnoreCase ) )
                                {
                                    var fileModel = item.FileCodeModel;
                                    tasks.Add( new OpenExistingFileTask( fileModel ) );
                                    reuseExisting = true;
                                    break;
                                }
                            }
                            if ( !reuseExisting )
                            {
                                tasks.Add( new IncludeFileTask( project.DteProject, fullPath ) );
                            }
                        }
                        else
                        {
                            tasks.Add( new CreateFileTask( project.DteProject, fileName ) );
                        }

                        // The spec carries fullPath even when the file does not exist yet; the
                        // CreateFileTask queued just before it runs first.
                        await AddRewriterAsync(
                            new AddCustomAttributeSpec( fullPath, fileName, description, project.Name ),
                            project );
                    }
                }
                else
                {
                    // A single non-namespace declaration gets the attribute placed on the code
                    // element itself, in the context's project.
                    await AddRewriterAsync(
                        new AddCustomAttributeSpec( this.Context.CodeElement.FullName, description, this.Context.CodeElement ),
                        this.Context.Project );
                }
            }

            return tasks;
        }

        public virtual string AttributeShortName => this.parent.AttributeShortName;

        public virtual string AttributeName => this.parent.AttributeName;

        public virtual IEnumerable<string> GetImports()
        {
            return new string[] { this.parent.AttributeNamespace };
        }

        /// <summary>
        /// Only solution context gets its own wizard step; otherwise the base user interface is
        /// returned. If several dialogs were collected they would be chained in a
        /// CompositeProgressProcess.
        /// </summary>
        public override IWizardProcess GetUserInterface()
        {
            List<IWizardProcess> dialogs = new List<IWizardProcess>();

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                dialogs.Add(new SolutionLevelWizardProcess(this));
            }

            if (dialogs.Count == 1)
            {
                return dialogs.First();
            }
            if (dialogs.Count > 1)
            {
                return new CompositeProgressProcess(dialogs.ToArray());
            }
            return base.GetUserInterface();
        }

        /// <summary>
        /// Preview is refused when installing any package is still needed.
        /// </summary>
        public async ValueTask<bool> IsPreviewSupportedAsync(CancellationToken cancellationToken)
        {
            return !await installPackageProcess.MustInstallAnyPackageAsync(cancellationToken);
        }

        /// <summary>
        /// Builds the full task list with caching allowed and keeps only the enhancers of code
        /// transformation tasks. File creation, package and collapse tasks are left out, so a
        /// preview shows only the source edits.
        /// </summary>
        public async ValueTask<IReadOnlyList<ICodeEnhancer>> GetCodeRewritersAsync(CancellationToken cancellationToken)
        {
            List<ICodeEnhancer> rewriters = new List<ICodeEnhancer>();
            foreach (var task in await this.GetTasksAsync( true, cancellationToken ))
            {
                if (task is CodeTransformationProgressTask castTask)
                {
                    rewriters.Add(castTask.Enhancer);
                }
            }
            return rewriters;
        }

        /// <summary>
        /// Adds to a given collection the arguments to be included in the custom attribute.
        /// </summary>
        /// <param name="arguments"></param>
        protected virtual void PopulateAttributeArguments( ICollection<string> arguments )
        {
            foreach ( var argument in this.parent.AttributeArguments )
            {
                arguments.Add( argument );
            }
        }

        /// <summary>
        /// Gets a dictionary of names and values to be included in the custom attribute.
        /// </summary>
        protected virtual void PopulateAttributeProperties( IDictionary<string, string> properties )
        {
            foreach ( var property in this.parent.AttributeProperties )
            {
                properties.Add( property.Key, property.Value );
            }
        }

        /// <summary>
        /// Type visibility is written only for assembly-level or namespace targets, where the
        /// attribute spans multiple types. General targets and method visibility are written in
        /// every case.
        /// </summary>
        protected void SetMulticastOptions( MulticastOptions source, IDictionary<string, string> target )
        {
            this.RenderGeneralMulticastOptions( source, target );

            if ( this.Context.ContextKind != QuickActionContextKind.Declaration || this.Context.CodeElement.Kind == CodeElementKind.Namespace )
            {
                this.RenderTypeVisibilityOptions( source, target );
            }

            this.RenderMethodVisibilityOptions( source, target );
        }

        private void RenderGeneralMulticastOptions( MulticastOptions source, IDictionary<string, string> target )
        {
            // For a namespace the value is emitted as a quoted literal; TargetNamespace "A.B"
            // becomes "\"A.B.*\"", matching every type under A.B.
            if (this.Context.ContextKind == QuickActionContextKind.Declaration &&
                this.Context.CodeElement.Kind == CodeElementKind.Namespace )
            {
                target.Add("AttributeTargetTypes", string.Format("\"{0}.*\"", source.TargetNamespace));
            }

            // Starts from Default and ORs in each selected member kind. The property is added only
            // when the result differs from the parent's MulticastTargets. The last formatting flag
            // is true in every context except Solution, whose output goes to XML rather than
            // source code.
            MulticastTargets targets = MulticastTargets.Default;

            if ( source.IncludeNormalMethod )
            {
                targets = targets | MulticastTargets.Method;
            }

            if ( source.IncludeStaticConstructor )
            {
                targets = targets | MulticastTargets.StaticConstructor;
            }

            if ( source.IncludeInstanceConstructor )
            {
                targets = targets | MulticastTargets.InstanceConstructor;
            }

            if ( targets != this.parent.MulticastTargets )
            {
                target.Add( "AttributeTargetElements", EnumHelper.FormatValue( (int)targets, typeof(MulticastTargets), this.Context.ContextKind != QuickActionContextKind.Solution ) );
            }
        }

        private void RenderTypeVisibilityOptions( MulticastOptions source, IDictionary<string, string> target )
        {
            this.RenderVisibilityOptions( "AttributeTargetTypeAttributes", source.TypeVisibility, this.parent.MulticastDefaultTypeAttributes, target );
        }


        /// <summary>
        /// Builds a visibility mask from the four checkboxes and compares it only with the
        /// visibility bits of the default, masked by AnyVisibility. For example, choosing public
        /// and internal against a default whose visibility bits are exactly Public|Internal adds
        /// nothing. Any other combination adds the formatted flags under attributeName.
        /// </summary>
        private void RenderVisibilityOptions( string attributeName, MemberVisibility visibility, MulticastAttributes defaultAttributes, IDictionary<string, string> target )
        {
            MulticastAttributes generalTypeAttributes = MulticastAttributes.Default;

            if ( visibility.IncludePublic )
            {
                generalTypeAttributes = generalTypeAttributes | MulticastAttributes.Public;
            }

            if ( visibility.IncludeInternal )
            {
                generalTypeAttributes = generalTypeAttributes | MulticastAttributes.Internal;
            }

            if ( visibility.IncludeProtected )
            {
                generalTypeAttributes = generalTypeAttributes | MulticastAttributes.Protected;
            }

            if ( visibility.IncludePrivate )
            {
                generalTypeAttributes = generalTypeAttributes | MulticastAttributes.Private;
            }

            if ( generalTypeAttributes != ( defaultAttributes & MulticastAttributes.AnyVisibility ) )
            {
                target.Add( attributeName, EnumHelper.FormatValue( (int)generalTypeAttributes, typeof(MulticastAttributes), this.Context.ContextKind != QuickActionContextKind.Solution ) );
            }
        }

        private void RenderMethodVisibilityOptions( MulticastOptions source, IDictionary<string, string> target )
        {
            this.RenderVisibilityOptions( "AttributeTargetMemberAttributes", source.MethodVisibility, this.parent.MulticastDefaultMemberAttributes, target );
        }

        /// <summary>
        /// Hidden task: the constructor sets IsHidden to true. IsLongRunning is never assigned, so
        /// it stays false.
        /// </summary>
        [Immutable]
        private class CollapseSolutionHierarchyTask : IProgressTask, IHideable
        {
            /// <summary>
            /// GUID of the Solution Explorer tool window, passed to GetUIHierarchyWindow to locate
            /// it.
            /// </summary>
            const string SolutionExplorerWindowGuid = "3AE79031-E1BC-11D0-8F78-00A0C9110057";

            public string Caption { get; } = "Collapse Solution hierarchy";

            public bool IsLongRunning { get; }

            public async Task ExecuteAsync(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                var mSolution = await this.vsSolution.GetValueAsync( cancellationToken );
                var serviceProvider = await ServiceProviderFactory.GetInitializedProviderAsync( cancellationToken );
                IVsUIHierarchyWindow solutionExplorer = VsShellUtilities.GetUIHierarchyWindow(serviceProvider.SyncServiceProvider, new Guid(SolutionExplorerWindowGuid));
                // If Solution Explorer cannot be obtained, the task completes without touching any
                // project.
                if (solutionExplorer != null)
                {
                    foreach (var project in DteHelpers.GetAllProjects( mSolution ))
                    {
                        this.CollapseHierarchy( project, VSConstants.VSITEMID_ROOT, solutionExplorer );
                    }
                }
            }

            /// <summary>
            /// Recursive depth-first walk. Only expandable items are descended into, visiting
            /// visible children until the sibling chain returns VSITEMID_NIL.
            /// </summary>
            private void CollapseHierarchy( IVsHierarchy hierarchy, uint itemId, IVsUIHierarchyWindow hierarchyWindow )
            {
                if (hierarchy.IsExpandable( itemId ))
                {
                    hierarchyWindow.ExpandItem( (IVsUIHierarchy) hierarchy, VSConstants.VSITEMID_ROOT, EXPANDFLAGS.EXPF_SelectItem );
                    for (uint childId = hierarchy.GetFirstVisibleChildId(itemId); childId != VSConstants.VSITEMID_NIL; childId = hierarchy.GetNextVisibleSibling(childId))
                    {
                        this.CollapseHierarchy( hierarchy, childId, hierarchyWindow );
                    }
                }
            }
            
            public bool IsHidden { get; }

            public CollapseSolutionHierarchyTask()
            {
                this.IsHidden = true;
            }

            /// <summary>
            /// Resolved asynchronously at the start of ExecuteAsync, then used to enumerate every
            /// project hierarchy in the solution.
            /// </summary>
            [Import]
            private AsyncRef<IVsSolution> vsSolution;
        }
    }
}
