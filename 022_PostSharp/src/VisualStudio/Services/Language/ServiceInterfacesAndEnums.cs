/*
 * Declares the contracts and enums that the extension's components share, and almost none of it
 * has a body. It covers language adapters and code rewriting, licensing, package installation
 * through NuGet, quick actions with their rules, filters and visibility, logging options, quick
 * info, solution options, theming and project property pages. Many of the services extend
 * IAsyncInitializedService, so a caller can await WhenInitializedAsync before using them. The
 * signatures link quick actions to code changes. A rule lists actions, an action builds an
 * instance for a context, and a previewable instance yields ICodeEnhancer objects. Those are the
 * same type ILanguageService.ApplyCodeRewritesAsync accepts.
 */
namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Per-language contract that a caller obtains from ILanguageService.
    /// </summary>
    public interface ILanguageAdapter
    {
        string LanguageName { get; }

        string SourceCodeFileExtension { get; }

        /// <summary>
        /// The options argument lets one declaration be named differently in different class-view
        /// situations.
        /// </summary>
        string GetClassViewName(PostSharp.VisualStudio.Model.Code.DeclarationInfo declaration, PostSharp.VisualStudio.Services.Language.ClassViewNameOptions options);

        PostSharp.VisualStudio.Model.Code.DeclarationKind GetDisplayDeclarationKind(PostSharp.VisualStudio.Model.Code.DeclarationInfo declaration);

        /// <summary>
        /// Turns an enhancement spec into an enhancer that can later go to
        /// ILanguageService.ApplyCodeRewritesAsync. As a ValueTask, the result may complete
        /// synchronously and should be awaited only once.
        /// </summary>
        System.Threading.Tasks.ValueTask<PostSharp.VisualStudio.Services.Language.ICodeEnhancer> GetRewriterAsync(PostSharp.VisualStudio.Services.Language.ICodeEnhancementSpec spec, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// Lookup point for language adapters, keyed by language Guid, declaration or project, plus an
    /// adapter reachable without any key.
    /// </summary>
    public interface ILanguageService : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        PostSharp.VisualStudio.Services.Language.ILanguageAdapter DefaultLanguageAdapter { get; }

        PostSharp.VisualStudio.Services.Language.ILanguageAdapter GetLanguageAdapter(System.Guid languageGuid);

        PostSharp.VisualStudio.Services.Language.ILanguageAdapter GetLanguageAdapter(PostSharp.VisualStudio.Model.Code.DeclarationInfo declaration);

        PostSharp.VisualStudio.Services.Language.ILanguageAdapter GetLanguageAdapter(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project);

        string FormatProjectKind(EnvDTE.Project project);

        /// <summary>
        /// Takes a plain sequence, so the IReadOnlyList returned by
        /// IPreviewableQuickActionInstance.GetCodeRewritersAsync can be passed without copying into
        /// another collection type.
        /// </summary>
        System.Threading.Tasks.ValueTask ApplyCodeRewritesAsync(System.Collections.Generic.IEnumerable<PostSharp.VisualStudio.Services.Language.ICodeEnhancer> rewriters, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// Roslyn-specific enhancer. Because a Roslyn Solution is immutable, RewriteAsync can only
    /// report its changes by returning a new Solution; the one passed in stays as it was.
    /// </summary>
    internal interface IRoslynCodeEnhancer : PostSharp.VisualStudio.Services.Language.ICodeEnhancer
    {
        System.Threading.Tasks.ValueTask<Microsoft.CodeAnalysis.Solution> RewriteAsync(Microsoft.CodeAnalysis.Solution solution, System.Threading.CancellationToken cancellationToken);
    }
}
namespace PostSharp.VisualStudio.Services.Licencing
{
    /// <summary>
    /// Exposes licence state for binding through INotifyPropertyChanged. Refresh returns nothing,
    /// so any effect it has shows only through the two properties and PropertyChanged.
    /// </summary>
    public interface ILicensingService : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService, System.ComponentModel.INotifyPropertyChanged
    {
        bool IsEvaluationOpen { get; }

        bool IsCommercialLicenseKeyInstalled { get; }

        void Refresh();
    }
}
namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Base for services whose setup finishes asynchronously. The returned Task is what callers
    /// await, and the token lets a caller stop waiting.
    /// </summary>
    public interface IAsyncInitializedService
    {
        System.Threading.Tasks.Task WhenInitializedAsync(System.Threading.CancellationToken cancellationToken);
    }
}
namespace PostSharp.VisualStudio.Services.Packages
{
    public interface IAddPostSharpService
    {
        System.Threading.Tasks.Task AddPostSharpAsync(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns the answer as Task&lt;bool&gt;, so checking may involve asynchronous work.
        /// </summary>
        System.Threading.Tasks.Task<bool> IsPostSharpInstalledAsync(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, System.Threading.CancellationToken cancellationToken);
    }
    [PostSharp.Extensibility.HasInheritedAttribute(new long[] {})]
    public interface IPackageService
    {
        System.Threading.Tasks.Task<bool> IsPackageInstalledAsync(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, PostSharp.VisualStudio.Services.Packages.DependencySpec package, System.Threading.CancellationToken cancellationToken);

        // Yields an IProgressTask object instead of completing the install within the returned
        // Task. The NotNull contracts require non-null targetProject and package; the token has no
        // contract.
        [PostSharp.Extensibility.HasInheritedAttribute(new long[] {})]
        System.Threading.Tasks.Task<PostSharp.Settings.Wizard.Progress.IProgressTask> CreateInstallPackageTaskAsync([PostSharp.Patterns.Contracts.NotNull(AttributeId=-5680907136507736528L, AttributePriority=671088640)] PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo targetProject, [PostSharp.Patterns.Contracts.NotNull(AttributeId=-5680907139564936576L, AttributePriority=671088640)] PostSharp.VisualStudio.Services.Packages.DependencySpec package, System.Threading.CancellationToken cancellationToken);
    }
}
namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    /// <summary>
    /// NuGet-backed package operations, offering both an installer object and a direct install.
    /// </summary>
    internal interface INuGetService : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService, PostSharp.VisualStudio.Services.Locator.IThreadAffineService
    {
        /// <summary>
        /// Maps one DependencySpec to another for a given project; both arguments carry Required
        /// contracts. includeMaxVersion is the only switch affecting the result.
        /// </summary>
        System.Threading.Tasks.Task<PostSharp.VisualStudio.Services.Packages.DependencySpec> ResolvePackageAsync([PostSharp.Patterns.Contracts.Required] PostSharp.VisualStudio.Services.Packages.DependencySpec package, [PostSharp.Patterns.Contracts.Required] PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, bool includeMaxVersion, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.Task<PostSharp.Settings.Wizard.Progress.IProgressTask> CreateInstallPackageTaskAsync(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, PostSharp.VisualStudio.Services.Packages.DependencySpec package, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.Task InstallPackageAsync(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, PostSharp.VisualStudio.Services.Packages.DependencySpec package, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Synchronous counterpart to the asynchronous installed-check on IPackageService.
        /// </summary>
        bool IsPackageInstalled(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project, PostSharp.VisualStudio.Services.Packages.DependencySpec package);
    }

    internal interface IPackageDependencyManager
    {
        /// <summary>
        /// Reads an MSBuild ProjectCollection and returns, per EnvDTE project, the dependency specs
        /// it reports; an empty dictionary means no project was reported.
        /// </summary>
        System.Collections.Generic.Dictionary<EnvDTE.Project, System.Collections.Generic.List<PostSharp.VisualStudio.Services.Packages.DependencySpec>> FindInconsistentPackageDependencies(Microsoft.Build.Evaluation.ProjectCollection projectCollection);
    }
}
namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Two-step contract: IsPreviewSupportedAsync answers whether a preview applies, and
    /// GetCodeRewritersAsync supplies the enhancers that would produce the changes.
    /// </summary>
    public interface IPreviewableQuickActionInstance : PostSharp.VisualStudio.Services.QuickAction.IQuickActionInstance, PostSharp.VisualStudio.Services.QuickAction.IQuickActionProperties
    {
        System.Threading.Tasks.ValueTask<bool> IsPreviewSupportedAsync(System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.ValueTask<System.Collections.Generic.IReadOnlyList<PostSharp.VisualStudio.Services.Language.ICodeEnhancer>> GetCodeRewritersAsync(System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// Factory side of a quick action: one IQuickAction creates an IQuickActionInstance per
    /// QuickActionContext.
    /// </summary>
    public interface IQuickAction : IQuickActionProperties
    {
        string Id { get; }

        PostSharp.VisualStudio.Services.QuickAction.QuickActionCategory Category { get; }

        PostSharp.VisualStudio.Services.QuickAction.QuickActionVisibility DefaultVisibility { get; }

        System.Threading.Tasks.ValueTask<PostSharp.VisualStudio.Services.QuickAction.IQuickActionInstance> CreateInstanceAsync(PostSharp.VisualStudio.Services.QuickAction.QuickActionContext context, System.Threading.CancellationToken cancellationToken);

        bool IsGroup { get; }

        /// <summary>
        /// A System.Version, so comparisons against it follow Version ordering of major, minor,
        /// build and revision.
        /// </summary>
        System.Version RequiredVersion { get; }

        /// <summary>
        /// Back-link to the rule whose Actions list can contain this action, letting code move
        /// between rule and action in both directions.
        /// </summary>
        PostSharp.VisualStudio.Services.QuickAction.IQuickActionRule Rule { get; }
    }

    /// <summary>
    /// Builds contexts only from a project or a solution here.
    /// </summary>
    public interface IQuickActionContextFactory : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        PostSharp.VisualStudio.Services.QuickAction.QuickActionContext Create(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project);

        PostSharp.VisualStudio.Services.QuickAction.QuickActionContext Create(PostSharp.VisualStudio.Model.ProjectSystem.PsSolutionInfo solution);
    }

    /// <summary>
    /// IsEligibleAsync judges a whole rule against a context, while EvaluateFilterAsync judges one
    /// filter, such as an entry of IQuickActionRule.Filters.
    /// </summary>
    public interface IQuickActionContextFilterEvaluator
    {
        System.Threading.Tasks.ValueTask<bool> IsEligibleAsync(PostSharp.VisualStudio.Services.QuickAction.QuickActionContext context, PostSharp.VisualStudio.Services.QuickAction.IQuickActionRule rule, System.Threading.CancellationToken cancellationToken);

        System.Threading.Tasks.ValueTask<bool> EvaluateFilterAsync(PostSharp.VisualStudio.Services.QuickAction.QuickActionContext context, PostSharp.VisualStudio.Services.QuickAction.IQuickActionFilter filter, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// A rule that also reports a message. MessageFormat is fixed per diagnostic, while
    /// GetMessageArguments receives the context, so arguments can differ from one context to the
    /// next.
    /// </summary>
    public interface IQuickActionDiagnostic : PostSharp.VisualStudio.Services.QuickAction.IQuickActionRule
    {
        PostSharp.Extensibility.SeverityType Severity { get; }

        string Id { get; }

        string Title { get; }

        string MessageFormat { get; }

        object[] GetMessageArguments(PostSharp.VisualStudio.Services.QuickAction.QuickActionContext context);
    }

    /// <summary>
    /// The Immutable threading attribute marks filter objects as not changing after construction.
    /// Kind tells which QuickActionFilterKind a filter represents.
    /// </summary>
    [PostSharp.Patterns.Threading.Immutable(AttributeId=-5680907138805859072L, AttributePriority=268435456)]
    [PostSharp.Extensibility.HasInheritedAttribute(new long[] {})]
    public interface IQuickActionFilter
    {
        PostSharp.VisualStudio.Services.QuickAction.QuickActionFilterKind Kind { get; }
    }

    public interface IQuickActionInstance : PostSharp.VisualStudio.Services.QuickAction.IQuickActionProperties
    {
        /// <summary>
        /// HasDialog and IsEnabled are read-only flags a caller can check before calling
        /// InvokeAsync.
        /// </summary>
        bool HasDialog { get; }

        bool IsEnabled { get; }

        System.Threading.Tasks.Task InvokeAsync(System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// An instance that is also a container of further instances through Children.
    /// </summary>
    public interface IQuickActionInstanceGroup : PostSharp.VisualStudio.Services.QuickAction.IQuickActionInstance, PostSharp.VisualStudio.Services.QuickAction.IQuickActionProperties
    {
        System.Collections.Generic.IEnumerable<PostSharp.VisualStudio.Services.QuickAction.IQuickActionInstance> Children { get; }
    }

    /// <summary>
    /// Shared display data for actions and instances. QuickAction points back to the defining
    /// action, and Priority is a float for ordering.
    /// </summary>
    public interface IQuickActionProperties
    {
        PostSharp.VisualStudio.Services.QuickAction.IQuickAction QuickAction { get; }

        float Priority { get; }

        string Caption { get; }

        string Description { get; }
    }
    
    /// <summary>
    /// Describes where actions apply: multicast target and attribute flags, compatible projects,
    /// filters and the actions themselves. Both lists are mutable IList instances.
    /// </summary>
    [PostSharp.Extensibility.HasInheritedAttribute(new long[] {-5680907138159502381L})]
    public interface IQuickActionRule
    {
        PostSharp.Extensibility.MulticastTargets AcceptableTargets { get; }

        PostSharp.Extensibility.MulticastAttributes AcceptableAttributes { get; }

        PostSharp.VisualStudio.Services.TargetFramework.PackageCompatibilitySet AcceptableProjects { get; }

        System.Collections.Generic.IList<PostSharp.VisualStudio.Services.QuickAction.IQuickActionFilter> Filters { get; }

        System.Collections.Generic.IList<PostSharp.VisualStudio.Services.QuickAction.IQuickAction> Actions { get; }        
    }

    /// <summary>
    /// Stores per-action visibility. IsReadOnly tells a caller whether SetVisibility is meant to be
    /// used.
    /// </summary>
    public interface IQuickActionVisibilityManager : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        PostSharp.VisualStudio.Services.QuickAction.QuickActionVisibility GetVisibility(PostSharp.VisualStudio.Services.QuickAction.IQuickAction quickAction);

        void SetVisibility(PostSharp.VisualStudio.Services.QuickAction.IQuickAction quickAction, PostSharp.VisualStudio.Services.QuickAction.QuickActionVisibility visibility);

        bool IsReadOnly { get; }
    }

    /// <summary>
    /// Implicit values: Solution is 0, Project 1, Declaration 2.
    /// </summary>
    public enum QuickActionContextKind
    {
        Solution,
        Project,
        Declaration,
    }
    
    /// <summary>
    /// Explicit numbers keep each kind's value fixed even if members are reordered. None is 0 and
    /// so is also default(QuickActionFilterKind).
    /// </summary>
    public enum QuickActionFilterKind
    {
        None = 0,
        BaseType = 1,
        IsBoundaryMember = 2,
        CustomAttribute = 3,
        FieldOrAutomaticProperty = 4,
        HasSetter = 5,
        IsOutParameter = 6,
        LocationType = 7,
        LocationBaseType = 8,
        LocationName = 9,
        LocationTypeIsReferenceType = 10,
        Not = 11,
        Or = 12,
        IsStaticMember = 13,
        ReturnTypeIsVoid = 14,
        IsRefParameter = 15,
        HasByRefParameter = 16,
        DeclaringType = 17,
        IsInterface = 18,
        PropertyAccessor = 19,
        IsAbstract = 20,
    }
        
    /// <summary>
    /// Default is 0, so an unset QuickActionVisibility field reads as Default.
    /// </summary>
    public enum QuickActionVisibility
    {
        Default,
        Hidden,
        Featured,
    }
}
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    /// <summary>
    /// Returns logging profiles for either a single project or a whole solution.
    /// </summary>
    internal interface ILoggingProfileRepository
    {
        System.Collections.Generic.IList<PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.LoggingProfile> GetLogProfiles(PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo project);

        System.Collections.Generic.IList<PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics.LoggingProfile> GetLogProfiles(PostSharp.VisualStudio.Model.ProjectSystem.PsSolutionInfo solution);
    }
    
    /// <summary>
    /// Implicit values rise from None at 0 to Critical at 6 in declaration order.
    /// </summary>
    internal enum LogLevel
    {
        None,
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }
    
    /// <summary>
    /// Flags enum whose members are separate bits. IncludeParameterName | IncludeParameterValue is
    /// 6, and Default is its own bit 32, not a combination of the others.
    /// </summary>
    [System.Flags]
    internal enum LogOptions
    {
        None = 0,
        IncludeParameterType = 1,
        IncludeParameterName = 2,
        IncludeParameterValue = 4,
        IncludeReturnValue = 8,
        IncludeThisArgument = 16,
        Default = 32
    }
    
    /// <summary>
    /// Numbering starts at 1, so default(LogOptionsType) is 0, a value with no named member.
    /// </summary>
    internal enum LogOptionsType
    {
        OnEntryAndExit = 1,
        OnEntryOnly = 2,
        OnException = 3
    }
}
namespace PostSharp.VisualStudio.Services.QuickInfo
{
    public interface IQuickInfoContentProvider : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        /// <summary>
        /// Returns the content as object. The dismiss action is handed in so content can end the
        /// quick info session it appears in.
        /// </summary>
        System.Threading.Tasks.Task<object> GetQuickInfoContentAsync(PostSharp.VisualStudio.Model.Code.EnhancedCodeElement enhancedCodeElement, System.Action dismissSessionAction, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// Receives the code location to navigate to.
    /// </summary>
    public delegate void NavigateCallback(PostSharp.VisualStudio.Model.Aspects.ICodeLocation targetDeclaration);
}
namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// Maps a project element to a type and assembly name, with IsDeleted flagging elements marked
    /// as removed.
    /// </summary>
    internal interface ISerializableProjectElement
    {
        string MappedTypeName { get; }

        string MappedAssemblyName { get; }

        bool IsDeleted { get; }
    }
}
namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    /// <summary>
    /// Enabled is 0 and so is the default value of this enum.
    /// </summary>
    public enum DebuggerExtensionsMode
    {
        Enabled,
        Disabled,
        FromVisualStudioOnly,
    }
    
    /// <summary>
    /// Both options are settable, and Changed uses a plain EventHandler, so listeners learn that
    /// something changed but not which option.
    /// </summary>
    public interface ISolutionOptions : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        bool SolutionWideProcessingEnabled { get; set; }

        PostSharp.VisualStudio.Services.SolutionOptions.DebuggerExtensionsMode DebuggerExtensionsMode { get; set; }

        event System.EventHandler Changed;
    }
}
namespace PostSharp.VisualStudio.Services.TargetFramework
{
    /// <summary>
    /// Target framework identifier strings. As const fields their values are copied into every
    /// assembly that compiles against them, so editing one takes effect there only after
    /// recompiling. Comparisons against them are exact string matches, including the leading dots.
    /// </summary>
    public static class FrameworkIdentifiers
    {
        public const string XBox = "XBox";
        public const string WindowsPhone = "WindowsPhone";
        public const string NetFramework = ".NETFramework";
        public const string Silverlight = "Silverlight";
        public const string NetCore = ".NETCore";
        public const string NetPortable = ".NETPortable";
        public const string WindowsPhoneApp = "WindowsPhoneApp";
        public const string MonoAndroid = "MonoAndroid";
        public const string MonoTouch = "MonoTouch";
        public const string XamariniOS = "Xamarin.iOS";
        public const string NetCoreApp = ".NETCoreApp";
        public const string NetStandard = ".NETStandard";
    }
}
namespace PostSharp.VisualStudio.View
{
    internal interface IThemeService : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        /// <summary>
        /// scaleDimension chooses whether dimensions are scaled along with the theme.
        /// </summary>
        System.Threading.Tasks.Task ApplyThemeAsync(System.Windows.Forms.Control control, bool scaleDimension, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Try-pattern: the bool result says whether scaleX and scaleY hold values for the given
        /// window handle.
        /// </summary>
        bool TryGetScale(System.IntPtr hWnd, out double scaleX, out double scaleY);
    }
}
namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// Factory delegate that takes no arguments and returns a new tree node view model each call.
    /// </summary>
    internal delegate PostSharp.VisualStudio.View.AspectExplorer.CodeTreeNodeViewModel CreateTreeNodeCallback();
}
namespace PostSharp.VisualStudio.View.Dialogs
{
    public interface ISolutionLevelProcess
    {
        /// <summary>
        /// Receives the projects a solution-level process should act on.
        /// </summary>
        void SelectProjects(System.Collections.Generic.IList<PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo> projects);
    }
}
namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    /// <summary>
    /// Implicit values from None at 0 to ChildCollectionOfReferences at 4.
    /// </summary>
    public enum FieldRelationshipKind
    {
        None,
        Child,
        Reference,
        Parent,
        ChildCollectionOfReferences,
    }
}
namespace PostSharp.VisualStudio.View.Documents
{
    public interface IRenamedFilesEventsListener : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        /// <summary>
        /// Receives a rename batch as a count plus an array of old names and an array of new names.
        /// </summary>
        void OnFilesRenamed(int count, string[] oldNames, string[] newNames);
    }
}
namespace PostSharp.VisualStudio.View.LearningHub
{
    internal enum LearningItemCategory
    {
        None,
        AreaOfInterest
    }
}
namespace PostSharp.VisualStudio.View.Markers
{
    public interface ITextEnhancements
    {
        /// <summary>
        /// Returns the element together with an ITrackingSpan. A tracking span follows later edits
        /// to the text buffer, unlike a raw position.
        /// </summary>
        System.Threading.Tasks.Task<System.ValueTuple<PostSharp.VisualStudio.Model.Code.EnhancedCodeElement, Microsoft.VisualStudio.Text.ITrackingSpan>> GetEnhancedCodeElementAtPositionAsync(int position, System.Threading.CancellationToken cancellationToken);

        event System.EventHandler Changed;
    }
    
    internal interface ITextViewEventsListener : PostSharp.VisualStudio.Services.Locator.IAsyncInitializedService
    {
        /// <summary>
        /// Called with the file path and marker layer of a newly created text view.
        /// </summary>
        void OnTextViewCreated(string filePath, PostSharp.VisualStudio.View.Markers.TextMarkerLayer layer);
    }
}
namespace PostSharp.VisualStudio.View.Options.CodeActions
{
    internal interface IQuickActionTreeViewElement
    {
        string Description { get; }
    }
}
namespace PostSharp.VisualStudio.View.PropertyPages
{
    /// <summary>
    /// COM interop declaration. ComImport and the Guid bind it to an existing COM interface, and
    /// InterfaceIsIUnknown means its vtable starts after the three IUnknown methods, so member
    /// order must stay as declared.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("00000001-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as the int result instead of the runtime turning failure
        /// codes into exceptions; callers must check it themselves.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int CreateInstance(System.IntPtr pUnkOuter, ref System.Guid riid, out System.IntPtr ppvObject);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int LockServer(bool fLock);
    }
    
    /// <summary>
    /// A control bound to one ProjectProperty. hasMultipleConfiguration is passed when seeding the
    /// value, and ValueChanged signals edits the caller can read back with GetValue.
    /// </summary>
    internal interface IProjectPropertyControl
    {
        PostSharp.VisualStudio.View.PropertyPages.ProjectProperty ProjectProperty { get; }

        event System.EventHandler ValueChanged;

        void SetInitialValue(PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyValue value, bool hasMultipleConfiguration);

        PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyValue GetValue();
    }
    
    internal interface IPropertyStorage
    {
        /// <summary>
        /// Reads return a structured ProjectPropertyValue, while writes through SetPropertyAsync
        /// take a plain string.
        /// </summary>
        System.Threading.Tasks.ValueTask<PostSharp.VisualStudio.View.PropertyPages.ProjectPropertyValue> GetPropertyAsync(PostSharp.VisualStudio.View.PropertyPages.ProjectProperty property);

        System.Threading.Tasks.ValueTask SetPropertyAsync(PostSharp.VisualStudio.View.PropertyPages.ProjectProperty property, string value);

        bool HasMultipleConfigurations { get; }

        PostSharp.VisualStudio.Model.ProjectSystem.PsProjectInfo Project { get; }
    }

    internal interface IPropertyStorageFactory
    {
        int Version { get; }

        /// <summary>
        /// Builds storage from the Visual Studio hierarchy, DTE project, build property storage and
        /// configuration objects. Version is exposed alongside it.
        /// </summary>
        PostSharp.VisualStudio.View.PropertyPages.PropertyStorage Create(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy vsHierarchy, EnvDTE.Project project, Microsoft.VisualStudio.Shell.Interop.IVsBuildPropertyStorage buildStorage, object[] configs);
    }
    
    internal enum ProjectPropertyStatus
    {
        Default,
        Set,
        Indeterminate,
        /// <summary>
        /// Implicit values: Default 0, Set 1, Indeterminate 2, Unmodified 3.
        /// </summary>
        Unmodified
    }
    
    /// <summary>
    /// Default is pinned to 1, making PerUser 2; zero has no named member.
    /// </summary>
    internal enum ProjectPropertyStorage
    {
        Default = 1,
        PerUser
    }    
}
namespace PostSharp.VisualStudio.View.SuggestedActions
{
    /// <summary>
    /// Produces quick action instances from a Roslyn refactoring request, given its semantic model,
    /// syntax root and the location being refactored.
    /// </summary>
    internal interface IActionInstancesViewModelProvider
    {
        System.Threading.Tasks.ValueTask<System.Collections.Generic.IEnumerable<PostSharp.VisualStudio.Services.QuickAction.IQuickActionInstance>> GetQuickActionInstancesAsync(Microsoft.CodeAnalysis.CodeRefactorings.CodeRefactoringContext refactoringContext, Microsoft.CodeAnalysis.SemanticModel semanticModel, Microsoft.CodeAnalysis.SyntaxNode syntaxRoot, Microsoft.CodeAnalysis.Location refactoringLocation, System.Threading.CancellationToken cancellationToken);
    }   
}
