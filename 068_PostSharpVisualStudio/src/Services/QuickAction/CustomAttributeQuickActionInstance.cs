using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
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
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using TextModel = Microsoft.VisualStudio.Text.Editor;
namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Represents a <see cref="QuickActionInstance"/> to initialize a custom attribute.
    /// </summary>
    [Immutable]
    public partial class CustomAttributeQuickActionInstance : QuickActionInstance
    {
        private const string globalAspectsTemplateName = "GlobalAspects";

        [Reference] private readonly CustomAttributeQuickAction parent;

        [Import(typeof(ILanguageAdapterFactory))]
        [Reference]
        private ILanguageAdapterFactory? languageAdapterFactory;

        [Reference] private readonly Lazy<InstallPackageProcess> installPackageProcess;

        [Import]
        [Reference]
        private Lazy<SVsServiceProvider>? serviceProvider;

        [Reference] private readonly Lazy<ICompositionService> compositionService;

        /// <summary>
        /// Gets the <see cref="CustomAttributeQuickAction" /> from which the current instance has been created.
        /// </summary>
        public CustomAttributeQuickAction Parent => parent;

        /// <summary>
        /// When overriden, creates an instance of <see cref="QuickActionInstanceState" /> or a derived class.
        /// </summary>
        protected override QuickActionInstanceState CreateState()
        {
            return new CustomAttributeQuickActionInstanceState();
        }


        /// <summary>
        /// Gets the state of the current instance (strongly typed).
        /// </summary>
        public new CustomAttributeQuickActionInstanceState State => (CustomAttributeQuickActionInstanceState) base.State;


        /// <summary>
        /// Gets a string that is used in XPath expressions for retreiving a specific (existing)
        /// attribute in the specification file.
        /// </summary>
        public string? XmlAttributeCondition { get; protected set; }


        /// <summary>
        /// Gets a sequence of <see cref="InstallPackageRequest" /> to install the required packages.
        /// </summary>
        public virtual IEnumerable<InstallPackageRequest> GetInstallPackageRequests()
        {
            IEnumerable<Project> allProjects = this.State.TargetProjects;

            // If we are not in a project, override with all supported projects in the solution.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                // An empty selection at solution level means every project in the solution is
                // considered. A non-empty selection is kept as it is.
                if (allProjects == null || !allProjects.Any())
                {
                    allProjects = this.Context.Solution.Projects.Cast<Project>();
                }
            }

            if (allProjects == null)
            {
                return Enumerable.Empty<InstallPackageRequest>();
            }
            
            // The result is lazy. Each enumeration re-queries whether the package is installed, so
            // it reflects installs done since the last call.
            return allProjects.Where(p => p != null && p.IsProjectSupported() && !parent.PackageService.IsPackageInstalled(p, parent.Package))
                              .Select(p => new InstallPackageRequest(parent.Package, p));
        }

        private ICompositionService GetCompositionService()
        {
            // MEF services are reached through the shell's component model service, since this
            // instance's own imports do not supply a composition service.
            var componentModel = (IComponentModel) ((IServiceProvider) serviceProvider!.Value).GetService(typeof(SComponentModel));
            return componentModel.DefaultCompositionService;
        }

        /// <summary>
        /// Gets a sequence of <see cref="IProgressTask" /> representing all actions to be done when the instance is applied.
        /// </summary>
        public override IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            // Collapsing runs first, and only when several projects or the whole solution are
            // targeted, so the tree is tidy before files are opened or created across many
            // projects.
            if (this.Context.TargetProjects.Count > 1 || this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                var task = new CollapseSolutionHiearchyTask((IServiceProvider) this.serviceProvider!.Value);
                // The task is built directly, so its imports must be satisfied by hand before it
                // is yielded.
                this.compositionService.Value.SatisfyImportsOnce(task);
                yield return task;
            }

            // Package installation tasks come before any attribute task, because the attribute's
            // namespace must resolve once the attribute is added.
            foreach (var task in installPackageProcess.Value.GetTasks(acceptCache))
            {
                yield return task;
            }

            // Properties and arguments are collected through virtual hooks so derived instances
            // can add their own values. The same properties dictionary feeds both the XML output
            // and the source-code output.
            var archivedProperties = new Dictionary<string, string>();
            this.PopulateAttributeProperties(archivedProperties);


            var arguments = new List<string>();
            this.PopulateAttributeArguments(arguments);


            // At solution level nothing is written to source. The attribute goes to the
            // solution-wide configuration, and arguments and imports are not passed.
            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                yield return new AddXmlCustomAttributeTask(this.Context.Solution,
                                                           this.AttributeName,
                                                           this.parent.AttributeNamespace,
                                                           this.parent.Package.Name,
                                                           archivedProperties,
                                                           this.XmlAttributeCondition);
            }
            else
            {
                var attribute = new AttributeDescription
                {
                    Name = this.AttributeShortName,
                    Properties = archivedProperties.ToImmutableDictionary(),
                    Arguments = arguments.ToImmutableList(),
                    Imports = this.GetImports().ToImmutableList()
                };


                // Set-up a method to get the FileCodeModel of the global aspects file.
                Func<FileCodeModel>? getFileCodeModel = null;

                // A non-namespace declaration takes the attribute directly. Namespaces, projects,
                // project items and solutions fall through to the per-project global file below.
                if (this.Context.ContextKind == QuickActionContextKind.Declaration && this.Context.CodeElement.Kind != CodeElementKind.Namespace)
                {
                    // The current context is a declaration other than a namespace. We will add the attribute to it.

                    var declarationTask =
                        new AddCustomAttributeTask(this.Context.CodeElement, this.Context.CodeElement.FullName, attribute);
                    yield return declarationTask;
                }
                else
                {
                    // The current context is at the solution or project level, is a project item or a namespace. 
                    // We will then add the attribute to the GlobalAspects file of every project item
                    // with a supported language.
                    foreach (var project in this.Context.TargetProjects)
                    {
                        // This is reset for every project. Otherwise a getter left over from the
                        // previous project would make this project skip its open, include or
                        // create step.
                        getFileCodeModel = null;
                        var language = project.CodeModel.Language;
                        // The project's code-model language string is parsed as a GUID. Projects
                        // without an adapter for that language are skipped silently and get no
                        // task.
                        var languageFactory = languageAdapterFactory!.GetLanguageAdapter(new Guid(language));

                        if (languageFactory != null)
                        {
                            // The extension comes from the language adapter, so each language gets
                            // its own file name derived from the template name.
                            var globalAspectsFileName = Path.ChangeExtension(globalAspectsTemplateName, languageFactory.SourceCodeFileExtension);

                            // We will now detect if a project already contains a file with the proper name, which will fail when trying
                            // to add a new item. If we find such an item, we will open it for edition. Otherwise, we will create a new
                            // item.

                            for (var i = 1; i <= project.ProjectItems.Count; i++)
                            {
                                var item = project.ProjectItems.Item(i);
                                // The match is case-insensitive because adding an item whose name
                                // differs only in case from an existing item would fail.
                                if (string.Equals(item.Name, globalAspectsFileName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    var fileCodeModel = item.FileCodeModel;
                                    yield return new OpenExistingFileTask(fileCodeModel);
                                    // The captured model is returned as it is when the add task
                                    // runs. Only top-level project items are searched, not
                                    // subfolders.
                                    getFileCodeModel = () => fileCodeModel;
                                    break;
                                }
                            }


                            if (getFileCodeModel == null)
                            {
                                // A file may sit on disk in the project directory without being
                                // part of the project. In that case it is included rather than
                                // created, because creating it would collide with the existing
                                // file.
                                var filePath = Path.GetDirectoryName(project.FullName) + "\\" + globalAspectsFileName;
                                if (File.Exists(filePath))
                                {
                                    var includeTask = new IncludeFileTask(project, filePath);
                                    yield return includeTask;
                                    // This is a closure rather than a value because the
                                    // FileCodeModel exists only after the include task has
                                    // executed. Tasks are yielded first and run later, in order.
                                    getFileCodeModel = () => includeTask.FileCodeModel;
                                }
                                else
                                {
                                    var createTask = new CreateFileTask(project, globalAspectsFileName);
                                    yield return createTask;
                                    // As with the include task, the model is read lazily because
                                    // it is available only once the create task has run.
                                    getFileCodeModel = () => createTask.FileCodeModel;
                                }
                            }

                            // Add task to add attribute
                            yield return new AddCustomAttributeTask(languageFactory, getFileCodeModel!,
                                                                      globalAspectsFileName!,
                                                                      attribute, project);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the name of the aspect (without namespace, without Attribute suffix).
        /// </summary>
        public virtual string AttributeShortName => this.parent.AttributeShortName;


        /// <summary>
        /// Gets the full name of the aspect type (with namespace, with Attribute suffix).
        /// </summary>
        public virtual string AttributeName => this.parent.AttributeName;


        /// <summary>
        /// Gets a value indicating whether at least one package needs to be installed.
        /// </summary>
        public bool RequiresPackageInstallation => this.GetInstallPackageRequests().Any();


        /// <summary>
        /// Obtains the list of imports used in the spec file.
        /// </summary>
        public virtual IEnumerable<string> GetImports()
        {
            return new[] {this.parent.AttributeNamespace};
        }


        /// <summary>
        /// Gets the <see cref="IWizardProcess" /> associated to the current <see cref="QuickActionInstance" />.
        /// </summary>
        public override IWizardProcess? GetUserInterface()
        {
            var processes = new List<IWizardProcess>();

            if (this.Context.ContextKind == QuickActionContextKind.Solution)
            {
                // Only the solution context has a dedicated wizard. Other contexts fall back to
                // the base user interface.
                processes.Add(new SolutionLevelWizardProcess(this, this.Parent.Rule.CompositionService));
            }
            
            // One process is returned as it is. Several are wrapped in a composite so they run as
            // a single process.
            if (processes.Count == 1)
            {
                return processes.First();
            }
            else if (processes.Count > 1)
            {
                return new CompositeProgressProcess(processes.ToArray());
            }

            return base.GetUserInterface();
        }

        #region Helpers

        /// <summary>
        /// Populates the arguments of the aspect attribute.
        /// </summary>
        protected virtual void PopulateAttributeArguments(ICollection<string> arguments)
        {
            foreach (var argument in this.parent.AttributeArguments)
            {
                arguments.Add(argument);
            }
        }

        /// <summary>
        /// Populates the properties of the aspect attribute.
        /// </summary>
        protected virtual void PopulateAttributeProperties(IDictionary<string,string> properties)
        {
            foreach (var property in this.parent.AttributeProperties)
            {
                // Dictionary.Add throws on a duplicate key, so a derived override that adds a key
                // the parent already supplies will fail.
                properties.Add(property.Key, property.Value);
            }
        }


        /// <summary>
        /// Sets the multicast attributes for the neutral options into a dictionary.
        /// </summary>
        protected void SetMulticastOptions(MulticastOptions source, IDictionary<string,string> target)
        {
            this.RenderGeneralMulticastOptions(source, target);

            // Type visibility applies only when the attribute multicasts over types, that is, when
            // it is not placed directly on a non-namespace declaration.
            if (this.Context.ContextKind != QuickActionContextKind.Declaration || this.Context.CodeElement.Kind == CodeElementKind.Namespace)
            {
                this.RenderTypeVisibilityOptions(source, target);
            }
            this.RenderMethodVisibilityOptions(source, target);
        }


        private void RenderGeneralMulticastOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            // A namespace declaration has no code element of its own to carry the attribute, so
            // the attribute is scoped to every type under that namespace with a trailing ".*"
            // wildcard.
            if (this.Context.ContextKind == QuickActionContextKind.Declaration && this.Context.CodeElement.Kind == CodeElementKind.Namespace)
            {
                // The namespace is wrapped in quotes because the value is emitted verbatim as a
                // string literal.
                target.Add("AttributeTargetTypes", $"\"{source.TargetNamespace}.*\"");
            }

            var targets = MulticastTargets.None;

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

            // The property is written only when the chosen targets differ from the parent's
            // default. For example, if the default is Method and the user also ticks
            // InstanceConstructor, the value Method | InstanceConstructor is emitted.
            if (targets != this.parent.MulticastTargets)
            {
                // The third argument is true for every context except Solution, so the
                // solution-level XML output gets a different formatting of the enum value than
                // source code does.
                target.Add("AttributeTargetElements", EnumHelper.FormatValue((int) targets, typeof(MulticastTargets), this.Context.ContextKind != QuickActionContextKind.Solution));
            }
        }

        private void RenderTypeVisibilityOptions( MulticastOptions source, IDictionary<string, string> target )
        {
            this.RenderVisibilityOptions("AttributeTargetTypeAttributes", source.TypeVisibility, this.parent.MulticastDefaultTypeAttributes, target);
        }

        private void RenderVisibilityOptions( string attributeName, MemberVisibility visibility, MulticastAttributes defaultAttributes, IDictionary<string, string> target )
        {
            var visibilityAttributes = MulticastAttributes.None;

            if ( visibility.IncludePublic )
            {
                visibilityAttributes |= MulticastAttributes.Public;
            }

            if ( visibility.IncludeInternal )
            {
                visibilityAttributes |= MulticastAttributes.Internal;
            }

            if ( visibility.IncludeProtected )
            {
                visibilityAttributes |= MulticastAttributes.Protected;
            }

            if ( visibility.IncludePrivate )
            {
                visibilityAttributes |= MulticastAttributes.Private;
            }

            // Only the bits of the default that fall inside the mask 126 are compared, so default
            // bits outside that mask never force the property to be written. The property is
            // emitted only when the chosen visibility differs from that masked default.
            if ( (int) visibilityAttributes != ((int) defaultAttributes & 126) )
            {
                target.Add( attributeName, EnumHelper.FormatValue( (int) visibilityAttributes, typeof(MulticastAttributes), 
                                                                   this.Context.ContextKind != QuickActionContextKind.Solution ) );
            }
        }

        private void RenderMethodVisibilityOptions(MulticastOptions source, IDictionary<string, string> target)
        {
            this.RenderVisibilityOptions("AttributeTargetMemberAttributes", source.MethodVisibility, this.parent.MulticastDefaultMemberAttributes, target);
        }
        #endregion
    }
}
