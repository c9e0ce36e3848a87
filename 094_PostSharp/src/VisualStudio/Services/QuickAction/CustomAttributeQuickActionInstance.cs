/*
 * Turns one custom-attribute quick action into the work needed to apply it: which projects still
 * need the package, which wizard UI to show, and an ordered sequence of progress tasks. The
 * attribute's name, namespace, arguments, properties and multicast defaults come from the parent
 * action, while the Context decides the route. A solution context gets an XML attribute task, a
 * project or namespace context gets the attribute in a GlobalAspects source file of each target
 * project, and a single declaration gets the attribute on that element. State is created through
 * CreateState and read back through the State property.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Tasks;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public class CustomAttributeQuickActionInstance : QuickActionInstance
    {
        /// <summary>
        /// Base name of the per-project global aspects file; the language adapter supplies the
        /// extension, so an adapter whose extension is ".cs" yields "GlobalAspects.cs".
        /// </summary>
        private const string globalAspectsTemplateName = "GlobalAspects";
        [Reference] private readonly CustomAttributeQuickAction parent;
        /// <summary>
        /// Filled by MEF through [Import]; GetTasks uses it to map each project's code-model
        /// language GUID to a language adapter.
        /// </summary>
        [Reference] [Import] private ILanguageAdapterFactory languageAdapterFactory;
        [Reference] private readonly Lazy<InstallPackageProcess> installPackageProcess;
        [Reference] [Import] private Lazy<SVsServiceProvider> serviceProvider;
        [Reference] private readonly Lazy<ICompositionService> compositionService;

        public CustomAttributeQuickAction Parent => this.parent;

        protected override QuickActionInstanceState CreateState()
        {
            return new CustomAttributeQuickActionInstanceState();
        }

        /// <summary>
        /// Hides the base State with a cast that only holds because CreateState returns this
        /// derived state type.
        /// </summary>
        public new CustomAttributeQuickActionInstanceState State
            => (CustomAttributeQuickActionInstanceState) base.State;

        public string XmlAttributeCondition { get; protected set; }

        /// <summary>
        /// Builds a lazy query, so package-installation checks run only when the result is
        /// enumerated. RequiresPackageInstallation calls Any, which stops at the first project that
        /// still needs the package.
        /// </summary>
        public virtual IEnumerable<InstallPackageRequest> GetInstallPackageRequests()
        {
            IEnumerable<Project> projects = this.State.TargetProjects;
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                // In a solution context an empty or missing selection falls back to every project
                // in the solution.
                if (projects == null || !projects.Any())
                {
                    projects = ((_Solution) this.Context.Solution).Projects.Cast<Project>();
                }
            }

            // Outside a solution context there is no fallback, so a null selection yields no
            // requests.
            if (projects == null)
            {
                return Enumerable.Empty<InstallPackageRequest>();
            }

            // Skips null entries, unsupported projects and projects that already have the parent's
            // package, so a solution where every project is set up yields nothing.
            return
                from p in projects
                where
                    p != null 
                    && p.IsProjectSupported() 
                    && !this.parent.PackageService.IsPackageInstalled(p, this.parent.Package)
                select new InstallPackageRequest(this.parent.Package, p);
        }

        /// <summary>
        /// Resolves the component model from the imported service provider and returns its default
        /// composition service; the cast assumes the service exists.
        /// </summary>
        private ICompositionService GetCompositionService()
        {
            IComponentModel componentModel = (IComponentModel)this.serviceProvider.Value.GetService(typeof(SComponentModel));
            return componentModel.DefaultCompositionService;
        }

        /// <summary>
        /// Hidden progress task that collapses every project node in Solution Explorer.
        /// IsLongRunning is never assigned, so it stays false.
        /// </summary>
        [Immutable]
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

            public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                // A missing solution or Solution Explorer window is not an error: the task just
                // completes at once.
                IVsSolution solution = (IVsSolution) ServiceProviderHelper.GetServiceChecked(this.serviceProvider, typeof(SVsSolution));

                if (solution == null)
                {
                    return Task.FromResult(true);
                }

                IVsUIHierarchyWindow hierarchyWindow = VsShellUtilities.GetUIHierarchyWindow(this.serviceProvider, new Guid(ToolWindowGuids80.SolutionExplorer));
                if (hierarchyWindow == null)
                {
                    return Task.FromResult(true);
                }

                foreach (IVsHierarchy hierarchy in solution.GetAllProjects())
                {
                    // Starts at each project's root item; the VSITEMID enum value is cast through
                    // int to the uint item id without an overflow check.
                    this.CollapseHierarchy(hierarchy, unchecked((uint)(int)VSConstants.VSITEMID.Root), hierarchyWindow);
                }

                return Task.FromResult(true);
            }

            /// <summary>
            /// Collapses the item first and then recurses into its visible children, so nested
            /// folders are collapsed too; non-expandable items end the recursion.
            /// </summary>
            private void CollapseHierarchy(IVsHierarchy hierarchy, uint itemId, IVsUIHierarchyWindow hierarchyWindow )
            {
                if (hierarchy.IsExpandable(itemId))
                {
                    hierarchyWindow.ExpandItem((IVsUIHierarchy) hierarchy, itemId, EXPANDFLAGS.EXPF_CollapseFolder);
                    for (uint childId = hierarchy.GetFirstVisibleChildId(itemId); childId != VSConstants.VSITEMID_NIL; childId = hierarchy.GetNextVisibleSibling(childId))
                    {
                        this.CollapseHierarchy(hierarchy, childId, hierarchyWindow);
                    }
                }
            }

            public bool IsHidden { get; }
        }

        public virtual string AttributeShortName => this.parent.AttributeShortName;

        public virtual string AttributeName => this.parent.AttributeName;

        /// <summary>
        /// True as soon as one supported project lacks the package.
        /// </summary>
        public bool RequiresPackageInstallation => this.GetInstallPackageRequests().Any();

        public virtual IEnumerable<string> GetImports() => new[] { this.parent.AttributeNamespace };

        /// <summary>
        /// Collects the package-install UI (only when it says UI is required) and, for a solution
        /// context, the solution-level wizard. One process is returned as is, several are chained
        /// into a composite, and none falls back to the base UI.
        /// </summary>
        public override IWizardProcess GetUserInterface()
        {
            List<IWizardProcess> processes = new List<IWizardProcess>();

            if (this.installPackageProcess.Value.IsUiRequired)
            {
                processes.Add(this.installPackageProcess.Value);
            }

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                processes.Add(new PostSharp.VisualStudio.View.Dialogs.SolutionLevelWizardProcess(this, this.Parent.Rule.CompositionService));
            }

            if (processes.Count == 1)
            {
                return processes.First();
            }

            if (processes.Count > 1)
            {
                return new CompositeProgressProcess(processes.ToArray());
            }

            return base.GetUserInterface();
        }

        /// <summary>
        /// Copies the parent's positional arguments in order; overrides can add or replace them.
        /// </summary>
        protected virtual void PopulateAttributeArguments(ICollection<string> arguments)
        {
            foreach (string argument in this.parent.AttributeArguments)
            {
                arguments.Add(argument);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so the parent's properties must have distinct
        /// names, as must any keys later added by SetMulticastOptions.
        /// </summary>
        protected virtual void PopulateAttributeProperties(IDictionary<string, string> properties)
        {
            foreach (KeyValuePair<string, string> property in this.parent.AttributeProperties)
            {
                properties.Add(property.Key, property.Value);
            }
        }

        /// <summary>
        /// General options are always written, type visibility only when the attribute does not
        /// target a single non-namespace declaration, and member visibility always. Each writer
        /// adds a key only when the value differs from the parent's default.
        /// </summary>
        protected void SetMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderGeneralMulticastOptions(source, target);

            if ( this.Context.ContextKind != QuickActionContextKind.Declaration ||
                 this.Context.CodeElement.Kind == CodeElementKind.Namespace )
            {
                this.RenderTypeVisibilityOptions(source, target);
            }

            this.RenderMethodVisibilityOptions(source, target);
        }

        private void RenderGeneralMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            if ( this.Context.ContextKind == QuickActionContextKind.Declaration &&
                 this.Context.CodeElement.Kind == CodeElementKind.Namespace )
            {
                // For a namespace declaration the types filter is written as a quoted wildcard,
                // e.g. TargetNamespace "A.B" gives the value "\"A.B.*\"".
                target.Add("AttributeTargetTypes", string.Format("\"{0}.*\"", source.TargetNamespace));
            }

            // Starts from Default and ORs in each selected kind. Choosing only normal methods
            // gives Default|Method, which is written only if it differs from the parent's
            // MulticastTargets.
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
            this.RenderVisibilityOptions("AttributeTargetTypeAttributes", source.TypeVisibility, this.parent.MulticastDefaultTypeAttributes, target);
        }

        /// <summary>
        /// Shared by type and member visibility: builds a flag set from the four checkboxes and
        /// writes it under attributeName only when it differs from the default.
        /// </summary>
        private void RenderVisibilityOptions(string attributeName, MemberVisibility visibility, MulticastAttributes defaultAttributes, IDictionary<string, string> target)
        {
            MulticastAttributes attributes = MulticastAttributes.Default;

            if ( visibility.IncludePublic )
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

            // Only the visibility bits of the defaults take part in the comparison; AnyVisibility
            // masks out the other attribute flags.
            if ( attributes != (defaultAttributes & MulticastAttributes.AnyVisibility) )
            {
                target.Add(attributeName, EnumHelper.FormatValue((int)attributes, typeof(MulticastAttributes), this.Context.ContextKind != QuickActionContextKind.Solution) );
            }
        }

        private void RenderMethodVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderVisibilityOptions("AttributeTargetMemberAttributes", source.MethodVisibility, this.parent.MulticastDefaultMemberAttributes, target);
        }
        
        /// <summary>
        /// Iterator, so nothing runs until enumeration and tasks come out in this order: the hidden
        /// collapse task (several projects or a solution), the package-install tasks, then the
        /// attribute tasks.
        /// </summary>
        public override IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
        	if (Context.TargetProjects.Count > 1 || Context.ContextKind == QuickActionContextKind.Solution)
        	{
        		CollapseSolutionHiearchyTask collapseSolutionHiearchyTask = new CollapseSolutionHiearchyTask(this.serviceProvider.Value);
        		// The task is built by hand, so its imports are satisfied explicitly through the
        		// lazily resolved composition service.
        		AttributedModelServices.SatisfyImportsOnce(this.compositionService.Value, collapseSolutionHiearchyTask);
                
        		yield return collapseSolutionHiearchyTask;
        	}
        
        	foreach ( IProgressTask task in this.installPackageProcess.Value.GetTasks( acceptCache ) )
            {
                yield return task;
            }

            // Properties and arguments are gathered once and shared by every task yielded below.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            this.PopulateAttributeProperties(properties);

            List<string> arguments = new List<string>();
            this.PopulateAttributeArguments(arguments);

            // The solution-level route passes the package name, properties and
            // XmlAttributeCondition to the XML task; the arguments list is not passed.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                yield return new AddXmlCustomAttributeTask(
                    this.Context.Solution, 
                    this.AttributeName, 
                    this.parent.AttributeNamespace,
                    this.parent.Package.Name,
                    properties,
                    this.XmlAttributeCondition );
            }
            else 
            {
                AttributeDescription attribute = new AttributeDescription
                                                     {
                                                         Name = this.AttributeShortName,
                                                         Properties = properties.ToImmutableDictionary(),
                                                         Arguments = arguments.ToImmutableList(),
                                                         Imports = this.GetImports().ToImmutableList()
                                                     };
                    
                // Project and namespace contexts go to the GlobalAspects file of each target
                // project instead of a specific code element.
                if ( this.Context.ContextKind != QuickActionContextKind.Declaration ||
                     this.Context.CodeElement.Kind == CodeElementKind.Namespace )
                {
                    foreach (Project project in this.Context.TargetProjects)
                    {
                        Func<FileCodeModel> getFileCodeModel = null;
                        string language = project.CodeModel.Language;
                        // The project's code-model language is a GUID string; a project with no
                        // matching adapter is skipped without any task.
                        ILanguageAdapter languageAdapter =
                            this.languageAdapterFactory.GetLanguageAdapter(new Guid(language));

                        if (languageAdapter != null)
                        {
                            string globalAspectsFileName = Path.ChangeExtension(globalAspectsTemplateName,
                                                                                languageAdapter.SourceCodeFileExtension);

                            // ProjectItems is a 1-based COM collection, hence the loop from 1 to
                            // Count inclusive.
                            for (int i = 1; i <= project.ProjectItems.Count; i++)
                            {
                                ProjectItem item = project.ProjectItems.Item(i);
                                // Matches only top-level project items, ignoring case; the first
                                // match wins.
                                if (String.Equals(item.Name, globalAspectsFileName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    FileCodeModel fileCodeModel = item.FileCodeModel;
                                    yield return new OpenExistingFileTask(fileCodeModel);
                                    // The existing file's code model is known now, so the getter
                                    // just returns the captured value.
                                    getFileCodeModel = () => fileCodeModel;
                                    break;
                                }
                            }

                            if (getFileCodeModel == null)
                            {
                                // The file is not in the project: an existing file on disk is
                                // included, and otherwise a new file is created.
                                string path = Path.GetDirectoryName(project.FullName) + @"\" + globalAspectsFileName;
                                if (File.Exists(path))
                                {
                                    IncludeFileTask includeFileTask = new IncludeFileTask(project, path);
                                    yield return includeFileTask;

                                    // The getter defers reading FileCodeModel until the include
                                    // task has run, since the model exists only after the file is
                                    // added.
                                    getFileCodeModel = () => includeFileTask.FileCodeModel;
                                }
                                else
                                {
                                    CreateFileTask createFileTask = new CreateFileTask(project, globalAspectsFileName);
                                    yield return createFileTask;

                                    // Same deferral for a newly created file: its code model is
                                    // read only when the attribute task asks for it.
                                    getFileCodeModel = () => createFileTask.FileCodeModel;
                                }
                            }

                            // One attribute task per project; it receives the getter and not a
                            // code model, so it works after either the include or create step.
                            yield return new AddCustomAttributeTask(languageAdapter, getFileCodeModel, globalAspectsFileName, attribute, project);
                        }
                    }
                }
                else
                {
                    // A single non-namespace declaration takes the attribute directly, using the
                    // element's full name.
                    string symbolName = this.Context.CodeElement.FullName;
                    yield return new AddCustomAttributeTask(this.Context.CodeElement, symbolName, attribute);
                }
            }
        }
    }
}
