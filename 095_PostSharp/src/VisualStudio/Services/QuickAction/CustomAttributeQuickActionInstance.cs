/*
 * Turns a chosen quick action into an ordered list of progress tasks that add a custom attribute
 * to code, plus the wizard shown before they run. The parent action supplies the attribute's name,
 * namespace, arguments, properties, package and multicast defaults. GetTasks may first yield a
 * hidden task that collapses the solution tree, then the package installation tasks, then the
 * attribute tasks. Those last tasks add the attribute in one of three ways: as an XML attribute
 * for the whole solution, directly on a declaration, or in a GlobalAspects source file in each
 * target project. SetMulticastOptions lets subclasses turn the user's multicast choices into
 * attribute properties, writing only values that differ from the parent's defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Tasks;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public class CustomAttributeQuickActionInstance : QuickActionInstance
    {
        private const string globalAspectsTemplateName = "GlobalAspects";

        /// <summary>
        /// Marked as a reference, so the parent action is not treated as part of this immutable
        /// instance's own object graph.
        /// </summary>
        [Reference]
        private readonly CustomAttributeQuickAction parent;

        [Import, Reference]
        private ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        private readonly Lazy<InstallPackageProcess> installPackageProcess;

        [Import, Reference]
        private Lazy<SVsServiceProvider> serviceProvider;

        [Reference]
        private readonly Lazy<ICompositionService> compositionService;

        public CustomAttributeQuickAction Parent => this.parent;

        protected override QuickActionInstanceState CreateState()
        {
            return new CustomAttributeQuickActionInstanceState();
        }

        public new CustomAttributeQuickActionInstanceState State => (CustomAttributeQuickActionInstanceState)base.State;

        public string XmlAttributeCondition { get; protected set; }

        /// <summary>
        /// Returns a deferred query, so the package service is asked again each time the result is
        /// enumerated. In a solution context with no target projects chosen, every project in the
        /// solution is considered. Null projects, unsupported projects and projects that already
        /// have the parent's package are dropped.
        /// </summary>
        public virtual IEnumerable<InstallPackageRequest> GetInstallPackageRequests()
        {
            IEnumerable<Project> projects = this.State.TargetProjects;

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                if (projects == null || !projects.Any())
                {
                    projects = this.Context.Solution.Projects.Cast<Project>();
                }
            }

            if (projects == null)
            {
                return Enumerable.Empty<InstallPackageRequest>();
            }

            return projects
                .Where(p => p != null && DteHelpers.IsProjectSupported(p) && !this.parent.PackageService.IsPackageInstalled(p, this.parent.Package))
                .Select(p => new InstallPackageRequest(this.parent.Package, p));
        }

        /// <summary>
        /// Resolves the MEF composition service through the Visual Studio component model, which is
        /// reached from the imported service provider.
        /// </summary>
        private ICompositionService GetCompositionService()
        {

            IComponentModel componentModel = (IComponentModel)serviceProvider.Value.GetService(typeof(SComponentModel));
            return componentModel.DefaultCompositionService;
        }

        /// <summary>
        /// Because this is an iterator, each task is built only when the caller asks for the next
        /// one. Lambdas that read a task's FileCodeModel therefore run after the earlier tasks, not
        /// when they are yielded.
        /// </summary>
        public override IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            // Collapsing is needed only when the change touches several projects or the whole
            // solution.
            if (this.Context.TargetProjects.Count > 1 || this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                CollapseSolutionHiearchyTask collapseSolutionHiearchyTask = new CollapseSolutionHiearchyTask(this.serviceProvider.Value);
                // The task is created by hand, so its MEF imports must be filled explicitly before
                // it runs.
                AttributedModelServices.SatisfyImportsOnce(this.compositionService.Value, collapseSolutionHiearchyTask);
                yield return collapseSolutionHiearchyTask;
            }

            // Package tasks come before any attribute task, so the attribute is added after its
            // package installation steps.
            foreach (IProgressTask task in this.installPackageProcess.Value.GetTasks(acceptCache))
            {
                yield return task;
            }

            // Filled through virtual hooks, so subclasses can add or change properties and
            // arguments before either output path uses them.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            this.PopulateAttributeProperties(properties);
            List<string> arguments = new List<string>();
            this.PopulateAttributeArguments(arguments);

            // In a solution context, one XML attribute task stands for the whole solution. The
            // collected arguments are not passed, and no per-project work follows.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                yield return new AddXmlCustomAttributeTask(
                    this.Context.Solution,
                    this.AttributeName,
                    this.parent.AttributeNamespace,
                    this.parent.Package.Name,
                    properties,
                    this.XmlAttributeCondition);

                yield break;
            }
            
            AttributeDescription attribute = new AttributeDescription
            {
                Name = this.AttributeShortName,
                Properties = properties.ToImmutableDictionary(),
                Arguments = arguments.ToImmutableList(),
                Imports = this.GetImports().ToImmutableList()
            };

            // A non-namespace declaration gets the attribute directly on that code element. A
            // namespace declaration or a project context instead goes through each project's
            // GlobalAspects file.
            if (this.Context.ContextKind == QuickActionContextKind.Declaration && this.Context.CodeElement.Kind != CodeElementKind.Namespace)
            {
                string attributeTarget = this.Context.CodeElement.FullName;
                yield return new AddCustomAttributeTask(this.Context.CodeElement, attributeTarget, attribute);
            }
            else
            {
                Func<FileCodeModel> getFileCodeModel = null;

                foreach (Project project in this.Context.TargetProjects)
                {
                    // Reset for each project so a file code model found for the previous project
                    // is never reused.
                    getFileCodeModel = null;

                    CodeModel codeModel = project.CodeModel;
                    string languageId = codeModel.Language;
                    // CodeModel.Language is a GUID string. Projects whose language has no adapter
                    // are skipped without any task.
                    ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter(new Guid(languageId));

                    if (languageAdapter == null)
                    {
                        continue;
                    }

                    // For example, an adapter extension of "cs" or ".cs" gives "GlobalAspects.cs".
                    string globalAspectsFileName = Path.ChangeExtension(globalAspectsTemplateName, languageAdapter.SourceCodeFileExtension);

                    // DTE project item collections are 1-based, so the loop runs from 1 to Count
                    // inclusive. Only top-level items are searched, not items in subfolders.
                    for (int i = 1; i <= project.ProjectItems.Count; i++)
                    {
                        ProjectItem item = project.ProjectItems.Item(i);
                        if (string.Equals(item.Name, globalAspectsFileName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            FileCodeModel fileCodeModel = item.FileCodeModel;
                            yield return new OpenExistingFileTask(fileCodeModel);

                            // Captures the local so later tasks read the model found for this
                            // project.
                            getFileCodeModel = () => fileCodeModel;
                            break;
                        }
                    }

                    if (getFileCodeModel == null)
                    {
                        // A file on disk next to the project file that is not yet in the project
                        // is included. If there is no such file, a new one is created.
                        string targetFileName = Path.GetDirectoryName(project.FullName) + "\\" + globalAspectsFileName;
                        if (File.Exists(targetFileName))
                        {
                            IncludeFileTask includeFileTask = new IncludeFileTask(project, targetFileName);
                            yield return includeFileTask;
                            // Read lazily because the include task provides its FileCodeModel only
                            // after it has executed.
                            getFileCodeModel = () => includeFileTask.FileCodeModel;
                        }
                        else
                        {
                            CreateFileTask createFileTask = new CreateFileTask(project, globalAspectsFileName);
                            yield return createFileTask;
                            getFileCodeModel = () => createFileTask.FileCodeModel;
                        }
                    }

                    // Holds the GlobalAspects file name, which is what gets passed as this
                    // argument.
                    string projectName = globalAspectsFileName;

                    yield return new AddCustomAttributeTask(languageAdapter, getFileCodeModel, projectName, attribute, project);
                }
            }
        }

        public virtual string AttributeShortName => this.parent.AttributeShortName;
        public virtual string AttributeName => this.parent.AttributeName;

        /// <summary>
        /// Recomputed on every read, because it enumerates the deferred query from
        /// GetInstallPackageRequests again.
        /// </summary>
        public bool RequiresPackageInstallation
        {
            get { return this.GetInstallPackageRequests().Any(); }
        }

        public virtual IEnumerable<string> GetImports()
        {
            return new[] { this.parent.AttributeNamespace };
        }

        /// <summary>
        /// Only the solution context adds a wizard here. With exactly one wizard it is returned as
        /// is, with several they are combined, and with none the base interface is used.
        /// </summary>
        public override IWizardProcess GetUserInterface()
        {
            List<IWizardProcess> wizardProcesses = new List<IWizardProcess>();

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                wizardProcesses.Add(new SolutionLevelWizardProcess(this, this.Parent.Rule.CompositionService));
            }

            if (wizardProcesses.Count == 1)
            {
                return wizardProcesses.First();
            }
            if (wizardProcesses.Count > 1)
            {
                return new CompositeProgressProcess(wizardProcesses.ToArray());
            }

            return base.GetUserInterface();
        }

        protected virtual void PopulateAttributeArguments(ICollection<string> arguments)
        {
            foreach (string argument in this.parent.AttributeArguments)
            {
                arguments.Add(argument);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so an override that calls this and then adds
        /// one of the parent's keys will fail.
        /// </summary>
        protected virtual void PopulateAttributeProperties(IDictionary<string, string> properties)
        {
            foreach (var property in this.parent.AttributeProperties)
            {
                properties.Add(property.Key, property.Value);
            }
        }

        /// <summary>
        /// Type-visibility properties are written in every context except a non-namespace
        /// declaration. General target options and method visibility are written in every context.
        /// </summary>
        protected void SetMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderGeneralMulticastOptions(source, target);
            if (!(this.Context.ContextKind == QuickActionContextKind.Declaration && this.Context.CodeElement.Kind != CodeElementKind.Namespace))
            {
                RenderTypeVisibilityOptions(source, target);
            }
            this.RenderMethodVisibilityOptions(source, target);
        }

        private void RenderGeneralMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            if (this.Context.ContextKind == QuickActionContextKind.Declaration && this.Context.CodeElement.Kind == CodeElementKind.Namespace)
            {
                // For a namespace declaration, types are limited by a wildcard. A namespace "A.B"
                // gives the value "\"A.B.*\"", quotes included.
                target.Add("AttributeTargetTypes", String.Format("\"{0}.*\"", source.TargetNamespace));
            }

            // Starts from Default and ORs in one flag per selected kind. The property is written
            // only when the result differs from the parent's MulticastTargets. For example,
            // choosing normal methods alone gives Default | Method, which adds nothing if the
            // parent's targets are the same.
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
                // The last FormatValue argument is false only for solution-level output, which is
                // the XML path.
                target.Add("AttributeTargetElements",
                    EnumHelper.FormatValue((int)targets, typeof(MulticastTargets), this.Context.ContextKind != QuickActionContextKind.Solution));
            }
        }

        private void RenderTypeVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            RenderVisibilityOptions(
                "AttributeTargetTypeAttributes",
                source.TypeVisibility,
                this.parent.MulticastDefaultTypeAttributes,
                target);
        }

        /// <summary>
        /// Shared by type and member visibility. Builds a flag set from the four include switches
        /// and writes it under attributeName only when it differs.
        /// </summary>
        private void RenderVisibilityOptions(string attributeName, MemberVisibility visibility, MulticastAttributes defaultAttributes,
            IDictionary<string, string> target)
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

            // Only the visibility bits of the default are compared. For example, if the default is
            // Public | Internal plus non-visibility flags, choosing public and internal adds no
            // property.
            if (attributes != (defaultAttributes & MulticastAttributes.AnyVisibility))
            {
                target.Add(attributeName,
                    EnumHelper.FormatValue((int)attributes, typeof(MulticastAttributes), this.Context.ContextKind != QuickActionContextKind.Solution));
            }
        }

    

        private void RenderMethodVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderVisibilityOptions(
                "AttributeTargetMemberAttributes",
                source.MethodVisibility,
                this.parent.MulticastDefaultMemberAttributes,
                target);
        }

        private ICompositionService ResolveCompositionService()
        {
            return this.GetCompositionService();
        }

        /// <summary>
        /// Passes the request method as a delegate, so the process computes package requests when
        /// it needs them rather than now.
        /// </summary>
        private InstallPackageProcess CreateInstallPackageProcess()
        {
            return new InstallPackageProcess(this.GetInstallPackageRequests, this.parent.PackageService);
        }


        /// <summary>
        /// Hidden task that collapses every expandable node of each project in the hierarchy window
        /// identified by the GUID below.
        /// </summary>
        [ImmutableAttribute]
        private class CollapseSolutionHiearchyTask : IProgressTask, IHideable
        {
            private readonly IServiceProvider serviceProvider;

            public CollapseSolutionHiearchyTask(IServiceProvider serviceProvider)
            {
                this.Caption = "Collapse Solution hieararchy";
                this.IsHidden = true;
                this.serviceProvider = serviceProvider;
            }

            public string Caption { get; }

            public bool IsLongRunning { get; }

            /// <summary>
            /// Finishes at once with a completed task when either the solution service or the
            /// hierarchy window cannot be obtained. Otherwise it collapses each project from its
            /// root item.
            /// </summary>
            public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                IVsSolution solution = (IVsSolution)this.serviceProvider.GetServiceChecked(typeof(SVsSolution));
                if (solution == null)
                {
                    return Task.FromResult(true);
                }

                IVsUIHierarchyWindow hierarchyWindow = VsShellUtilities.GetUIHierarchyWindow(this.serviceProvider, new Guid("3AE79031-E1BC-11D0-8F78-00A0C9110057"));
                if (hierarchyWindow == null)
                {
                    return Task.FromResult(true);
                }

                foreach (IVsHierarchy hierarchy in solution.GetAllProjects())
                {
                    CollapseHierarchy(hierarchy, VSConstants.VSITEMID_ROOT, hierarchyWindow);
                }

                return Task.FromResult(true);
            }

            /// <summary>
            /// Depth-first. Each expandable item is collapsed first, then its visible children are
            /// walked through their sibling chain until VSITEMID_NIL. Items that are not expandable
            /// end the recursion.
            /// </summary>
            private void CollapseHierarchy(IVsHierarchy hierarchy, uint itemId, IVsUIHierarchyWindow hierarchyWindow)
            {
                if (hierarchy.IsExpandable(itemId))
                {
                    hierarchyWindow.ExpandItem((IVsUIHierarchy)hierarchy, itemId, EXPANDFLAGS.EXPF_CollapseFolder);

                    for (uint childId = hierarchy.GetFirstVisibleChildId(itemId);
                        childId != VSConstants.VSITEMID_NIL;
                        childId = hierarchy.GetNextVisibleSibling(childId))
                    {
                        this.CollapseHierarchy(hierarchy, childId, hierarchyWindow);
                    }
                }
            }

            public bool IsHidden { get; }
        }
    }

   
}
