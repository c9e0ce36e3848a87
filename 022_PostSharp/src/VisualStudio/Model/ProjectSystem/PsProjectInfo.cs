/*
 * Builds one record of a Visual Studio project from its DTE project, its Roslyn project and its
 * MSBuild evaluation, with every field set once in a constructor. CreateAsync is the main path. It
 * builds the id from the DTE info, treats the project as CPS when the DTE project can be cast to
 * IVsBrowseObjectContext, and looks for UWP in the Roslyn metadata references. It then has
 * GetMsBuildAsync read Configuration and Platform through a CPS or legacy accessor and wrap them
 * in a ConfiguredProjectAccessor. That stored accessor later serves ExecuteReadAsync,
 * ExecuteWriteAsync and GetEvaluatedPropertyValueAsync.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Model.ProjectSystem;

#region ProjectSystem.PsProjectInfo

[NotifyPropertyChanged(PreventFalsePositives = true)]
public sealed class PsProjectInfo
{
    #region Constants

    /// <summary>
    /// The project-kind strings IsSupportedProjectKind accepts. The set uses the default string
    /// comparer, so matching is ordinal and case-sensitive: a kind string that differs from an
    /// entry only in letter case is rejected.
    /// </summary>
    private static readonly ImmutableHashSet<string> supportedProjects;

    static PsProjectInfo()
    {
        {
            // The set is built in a local of the same name and only then stored in the static
            // field, so the field is assigned exactly once, in the static constructor.
            var supportedProjects = ImmutableHashSet.Create<string>(
                "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}",
                "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}",
                "{778DAE3C-4631-46EA-AA77-85C1314464D9}",
                "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}");

            PsProjectInfo.supportedProjects = supportedProjects;
        }
    }
    #endregion

    #region Fields and auto-properties

    private PsProjectId id;

    private EnvDTE.Project dteProject;

    private string name;

    private string filePath;

    private DateTime fileTime;

    private PsSolutionInfo solution;

    private bool isCps;

    private IVsBrowseObjectContext cpsContext;

    private bool isUwp;

    private bool isMultiTargeting;

    private string language;

    /// <summary>
    /// Both target collections start empty. Nothing in this class adds to them; they are exposed
    /// through Targets and TargetsByRoslinId.
    /// </summary>
    private ProjectTargetInfoCollection targets = new();

    private ProjectTargetInfoByRoslynIdCollection targetsByRoslinId = new();


    // Dependencies on MSBuild.

    private ConfiguredProjectAccessor msBuild;

    #endregion

    /// <summary>
    /// Lighter constructor: fileName becomes both the id's file part and FilePath. It leaves
    /// dteProject, cpsContext and msBuild null and fileTime at its default. The MsBuild-forwarding
    /// methods therefore need an instance built by the other constructor.
    /// </summary>
    protected PsProjectInfo(
        string name, string fileName = null, string configurationName = null, string platformName = null,
        PsSolutionInfo solution = null, bool isUwp = false, string language = null)
    {
        ThreadHelper.CheckAccess();

        this.id = new PsProjectId(fileName, configurationName, platformName);
        this.name = name;
        this.filePath = fileName;
        this.solution = solution;
        this.isUwp = isUwp;
        this.language = language;
    }

    protected PsProjectInfo(
        EnvDTE.Project dteProject, PsProjectId id, string name, string filePath, PsSolutionInfo solution,
        bool isCps, IVsBrowseObjectContext cpsContext, bool isUwp, bool isMultiTargeting, string language,
        ConfiguredProjectAccessor msBuild)
    {
        this.dteProject = dteProject;
        this.id = id;
        this.name = name;
        this.filePath = filePath;
        this.solution = solution;
        this.isCps = isCps;
        this.cpsContext = cpsContext;
        this.isUwp = isUwp;
        this.isMultiTargeting = isMultiTargeting;
        this.language = language;
        this.msBuild = msBuild;
        // The timestamp is taken once, when the object is built, and never refreshed. For a
        // missing file, File.GetLastWriteTime returns a fixed placeholder time instead of
        // throwing.
        this.fileTime = File.GetLastWriteTime(this.FilePath);
    }

    public PsProjectId Id => this.id;

    public EnvDTE.Project DteProject => this.dteProject;

    public string Name => this.name;

    public string FilePath => this.filePath;

    public DateTime FileTime => this.fileTime;

    public PsSolutionInfo Solution => this.solution;

    public bool IsCps => this.isCps;

    /// <summary>
    /// Null whenever IsCps is false, because CreateAsync derives both from the same cast.
    /// </summary>
    public IVsBrowseObjectContext? CpsContext => this.cpsContext;

    public bool IsUwp => this.isUwp;

    public bool IsMultiTargeting => this.isMultiTargeting;

    public string Language => this.language;

    public ProjectTargetInfoCollection Targets => this.targets;

    public ProjectTargetInfoByRoslynIdCollection TargetsByRoslinId => this.targetsByRoslinId;

    internal ConfiguredProjectAccessor MsBuild => this.msBuild;

    internal static async ValueTask<PsProjectInfo> CreateAsync(
        [Required] PsDteProjectInfo dteProjectInfo, [Required] Microsoft.CodeAnalysis.Project roslynProject,
        [Required] PsSolutionInfo solution, bool mayNotBeMultitargeting)
    {
        var projectId = new PsProjectId(dteProjectInfo);

        // A project whose id comes back null is not wrapped at all; creation stops with an
        // assertion failure.
        if (projectId.IsNull)
        {
            throw new AssertionFailedException("Failed to retrieve project ID.");
        }

        var name = dteProjectInfo.Name;
        var fileName = dteProjectInfo.Path;

        var cpsContext = dteProjectInfo.DteProject as IVsBrowseObjectContext;
        var isCps = cpsContext != null;

        // Ordinal substring test on each reference's display string, so a single reference whose
        // display contains "universalwindowsplatform" in lowercase marks the whole project as UWP.
        var isUwp = roslynProject.MetadataReferences.Any(r => r.Display.Contains("universalwindowsplatform"));
        var language = roslynProject.Language;

        var msBuildInfo = new MsBuildProjectInfo(name, fileName, cpsContext);
        var msBuild = await GetMsBuildAsync(isCps, msBuildInfo);

        // When the caller passes false, the project is taken as multi-targeting without any check.
        // Otherwise only CPS projects are probed. For example, TargetFrameworks "net8.0;net48"
        // gives true, while a legacy project with the flag true always ends up false.
        var isMultiTargeting = !mayNotBeMultitargeting;

        if (mayNotBeMultitargeting && isCps)
        {
            string targetFrameworks = await msBuild.ExecuteReadAsync(p => p.GetPropertyValue("TargetFrameworks"));

            if (!string.IsNullOrEmpty(targetFrameworks))
            {
                isMultiTargeting = true;
            }
        }

        return new PsProjectInfo(
            dteProjectInfo.DteProject,
            projectId,
            name,
            fileName,
            solution,
            isCps,
            cpsContext,
            isUwp,
            isMultiTargeting,
            language,
            msBuild);
    }


    /// <summary>
    /// A project whose kind cannot be read (GetKindSafe returns null) counts as unsupported instead
    /// of reaching the set lookup.
    /// </summary>
    internal static bool IsSupportedProjectKind(EnvDTE.Project project)
    {
        string kind = project.GetKindSafe();

        if (kind == null)
        {
            return false;
        }

        return supportedProjects.Contains(kind);
    }

    private static async Task<ConfiguredProjectAccessor> GetMsBuildAsync(
        bool isCps, MsBuildProjectInfo msBuildProjectInfo)
    {
        // CPS and legacy projects are read through different accessor singletons, chosen by the
        // same isCps flag that CreateAsync computed.
        var projectAccessor = isCps
            ? (IProjectAccessor)CpsProjectAccessor.Instance
            : LegacyProjectAccessor.Instance;

        // Both properties are read in a single read call and may come back null.
        var (configuration, platform) = await projectAccessor.ExecuteReadAsync<(string? Configuration, string? Platform)>(
            msBuildProjectInfo,
            p => (p.GetPropertyValue("Configuration"), p.GetPropertyValue("Platform")));

        // The pair is handed to the ConfiguredProjectAccessor together with the project info and
        // the chosen accessor, and the accessor is kept for the object's lifetime.
        var propertyCollection = ImmutableDictionary<string, string>.Empty
            .Add("Configuration", configuration)
            .Add("Platform", platform);

        return new ConfiguredProjectAccessor(msBuildProjectInfo, projectAccessor, propertyCollection);
    }

    /// <summary>
    /// Asynchronously executes a given function on the project object model.
    /// </summary>
    /// <typeparam name="T">The function's return type.</typeparam>
    /// <param name="readFunction">The function to execute on the project object model.</param>
    public ValueTask<T> ExecuteReadAsync<T>(Func<Microsoft.Build.Evaluation.Project, T> readFunction)
        => this.MsBuild.ExecuteReadAsync(readFunction);

    /// <summary>
    /// Asynchronously executes a given action on the project object model in write mode.
    /// </summary>
    /// <param name="writeAction">The action to execute on the project object model.</param>
    public ValueTask ExecuteWriteAsync(Action<Microsoft.Build.Evaluation.Project> writeAction)
        => this.MsBuild.ExecuteWriteAsync(writeAction);

    /// <summary>
    /// Gets the evaluated value of an MSBuild property.
    /// </summary>
    /// <param name="propertyName">The property name.</param>
    public ValueTask<string?> GetEvaluatedPropertyValueAsync(string propertyName)
        => this.MsBuild.GetEvaluatedPropertyValueAsync(propertyName);

    /// <summary>
    /// Only the id is printed, e.g. "{PsProjectInfo Id=...}", so two records with equal ids look
    /// the same in logs.
    /// </summary>
    public override string ToString() => $"{{PsProjectInfo Id={this.Id}}}";
}

#endregion
