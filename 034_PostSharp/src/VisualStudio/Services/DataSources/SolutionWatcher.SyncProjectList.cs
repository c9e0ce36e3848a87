/*
 * Brings the in-memory solution model into line with the projects Visual Studio currently has
 * loaded. It walks every project in the VS solution and skips unsupported kinds. A known project
 * whose hierarchy or file timestamp has changed is dropped and rebuilt with a new ProjectWatcher.
 * One target is registered per target framework, or a single null-framework target for projects
 * that are neither multi-targeting nor shared. Newly created targets also record the shared
 * projects they import. A final sweep calls RemoveProjectTarget and RemoveProject for entries not
 * seen during the walk.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NuGet.Frameworks;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Collections;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace PostSharp.VisualStudio.Services.DataSources
{
    internal sealed partial class SolutionWatcher : AsyncInitializedObject, IAsyncAutoStartService,
                                   Microsoft.VisualStudio.Shell.Interop.IVsSolutionEvents2, IDisposable
    {
        private async Task SyncProjectListAsync()
        {
            // The flag is set inside the try and cleared in finally, so a second call made while
            // the first is suspended at an await throws here instead of interleaving changes to
            // the same collections. The check sits outside the try so this throw does not clear
            // the running call's flag.
            if (this.isSyncingProjectList)
            {
                throw new InvalidOperationException("Attempted to sync project list before previous attempt has finished.");
            }

            TraceUtility.TraceInformation("Synchronizing project list.");
            // Counts targets added plus targets removed; project removals and rebuilt projects do
            // not add to it, and it is only used in the closing trace.
            int changesCounts = 0;

            try
            {
                this.isSyncingProjectList = true;
                // These sets record every ID seen in this pass and drive the removal sweep at the
                // end.
                HashSet<PsProjectTargetId> projectTargetsInSolution = new HashSet<PsProjectTargetId>();
                HashSet<PsProjectId> projectsInSolution = new HashSet<PsProjectId>();

                foreach (var projectVsHierarchy in DteHelpers.GetAllProjects(this.vsSolution))
                {
                    if (!PsProjectInfo.IsSupportedProjectKind(projectVsHierarchy.ToDteProject()))
                    {
                        TraceUtility.TraceInformation("Project '{0}' is not supported. Skipping it.", projectVsHierarchy.GetProjectName() ?? "null");
                        continue;
                    }

                    PsProjectId projectId = new PsProjectId(projectVsHierarchy);
                    // The ID is recorded before the staleness check, so a project rebuilt below
                    // still counts as present and survives the final sweep.
                    projectsInSolution.Add(projectId);
                    // A null result means the project is not in the model yet.
                    PsProjectInfo projectInfo = this.Solution.Projects[projectId];

                    // If the project ID already exists, see if the project really is the same project or something else.
                    if (projectInfo != null)
                    {
                        // Check that the VSHierarchy is the same.
                        // Check that the timestamp of the project file is the same.
                        bool isDifferent = projectInfo.VsHierarchy != projectVsHierarchy | File.GetLastWriteTime(projectInfo.FilePath) != projectInfo.FileTime;
                        // The non-short-circuit | evaluates both checks. A project file saved
                        // after FileTime was captured yields a different write time and forces a
                        // rebuild even when the hierarchy object is unchanged.
                        if (isDifferent)
                        {
                            // The project is not identical. Remove it from the project list.
                            foreach (var target in projectInfo.Targets)
                            {
                                // The old entry's targets are removed first, then the project
                                // itself.
                                this.RemoveProjectTarget(target);
                            }

                            this.RemoveProject(projectInfo);
                            // Clearing the reference sends control into the creation block below.
                            projectInfo = null;
                        }
                    }

                    // Create the project if it does not exist.
                    if (projectInfo == null)
                    {
                        // The watcher is attached before AddAndSignal, so the project is complete
                        // when it is added and signalled.
                        projectInfo = await PsProjectInfo.CreateAsync(projectVsHierarchy, this.Solution);
                        projectInfo.Watcher = new ProjectWatcher(projectInfo, this);
                        this.Solution.Projects.AddAndSignal(projectInfo);
                    }

                    // Whitespace is trimmed from each framework name, so " net472" and "net472"
                    // map to the same target ID. Shared projects get no target of their own here.
                    if (projectInfo.IsMultiTargeting)
                    {
                        // Go through target frameworks.
                        foreach (string targetFramework in projectInfo.TargetFrameworks)
                        {
                            await RegisterTargetAsync(targetFramework.Trim());
                        }
                    }
                    else if (!projectInfo.IsShared)
                    {
                        // Else if non-shared, add a global target.
                        await RegisterTargetAsync(null);
                    }

                    // The ID is added to projectTargetsInSolution even for existing targets, so
                    // they survive the sweep. Only new targets count as changes and get their
                    // shared-project imports built.
                    async Task RegisterTargetAsync(string frameworkName)
                    {
                        var projectTargetId = new PsProjectTargetId(projectId, frameworkName);
                        projectTargetsInSolution.Add(projectTargetId);

                        // Create the PsProjectTarget if it does not exist.
                        if (!this.Solution.ProjectTargets.Contains(projectTargetId))
                        {
                            changesCounts++;
                            this.AddProjectTarget(PsProjectTargetInfo.Create(this, projectInfo, frameworkName));

                            // Get all shared projects referenced by this target.
                            ImmutableList<string> sharedProjectPaths;

                            try
                            {
                                // If reading references fails, the exception is traced and this
                                // target is left without a shared-items import. The outer loop
                                // still continues with the next target or project.
                                sharedProjectPaths = projectInfo.ProjectFile.GetReferencedSharedProjects(frameworkName);
                            }
                            catch (Exception exception)
                            {
                                TraceUtility.TraceException(exception, string.Format("Failed to find shared projects for '{0}'.", projectInfo.ProjectFile.FilePath));
                                return;
                            }

                            // Fetch information about shared projects.
                            ImmutableList<PsSharedProjectInfo> sharedProjectInfos;

                            try
                            {
                                // ToImmutableList forces the lookups to run inside this try, so
                                // failures are caught here rather than later during enumeration.
                                sharedProjectInfos = sharedProjectPaths.Select(p => new PsSharedProjectId(p)).Select( p => this.Solution.SharedProjects[p] ).ToImmutableList();
                            }
                            catch (Exception exception)
                            {
                                // Only the number of referenced paths is logged, not the path that
                                // failed.
                                TraceUtility.TraceException(exception, string.Format("Failed to retrieve information about shared project '{0}'.", sharedProjectPaths.Count));
                                return;
                            }

                            // Create a PsSharedItemsImport for given shared projects.
                            PsSharedItemsImport sharedItemsImport = PsSharedItemsImport.Create(sharedProjectPaths.Select( p => new PsSharedItemsImportId(p) ), sharedProjectInfos);
                            // Each import ID is built from the same path list as the shared
                            // project infos, which keeps the two sequences in matching order.
                            this.Solution.SharedItemsImports.AddAndSignal(sharedItemsImport);
                        }
                    }
                }

                // Go through all targets to check if the target is still in the solution.
                foreach (PsProjectTargetInfo projectTarget in this.Solution.ProjectTargets)
                {
                    // Surviving targets, including ones created in this pass, refresh their symbol
                    // paths on every sync.
                    if (projectTargetsInSolution.Contains(projectTarget.Id))
                    {
                        projectTarget.Watcher.RefreshSymbolPaths();
                    }
                    else
                    {
                        changesCounts++;
                        this.RemoveProjectTarget(projectTarget);
                    }
                }

                foreach (PsProjectInfo projectInfo in this.Solution.Projects)
                {
                    if (!projectsInSolution.Contains(projectInfo.Id))
                    {
                        // Projects absent from the loaded solution are removed without adding to
                        // changesCounts.
                        this.RemoveProject(projectInfo);
                    }
                }
            }
            finally
            {
                TraceUtility.TraceInformation("Synchronizing project list: done. {0} change(s) done.", changesCounts);
                // Reset in finally so that an exception during sync does not block every later
                // sync.
                this.isSyncingProjectList = false;
            }
        }
    }
}
