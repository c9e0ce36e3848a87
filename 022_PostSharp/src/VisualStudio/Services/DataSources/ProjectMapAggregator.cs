/*
 * Merges project events from two sources, the DTE automation model and Roslyn workspaces, into one
 * ProjectMap per project file path. Each listener method finds or creates the map for the path,
 * updates its DTE or Roslyn half, and hands the map to a change processor. A map is reported after
 * an add only once both halves are present. After a removal it is reported whenever the map
 * exists, and it is dropped from the dictionary once both halves are gone. GetAll gives readers a
 * snapshot, and Reset empties the dictionary.
 */
using EnvDTE;

using JetBrains.Annotations;

using Microsoft.CodeAnalysis;

using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Services.Composition;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Workspaces;

using System.Collections.Generic;
using System.Collections.Immutable;
using System.Composition;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Export( typeof(IProjectMapSource) )]
    [Export( typeof(IDteProjectEventsListener) )]
    [Export( typeof(IRoslynProjectEventsListener) )]
    [Aggregatable]
    [ReaderWriterSynchronized]
    internal sealed class ProjectMapAggregator : IDteProjectEventsListener, IRoslynProjectEventsListener, IProjectMapSource
    {
        /// <summary>
        /// Keyed by project file path with OrdinalIgnoreCase, so C:\src\A.csproj and
        /// c:\src\a.csproj share one map.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Child )]
        private AdvisableDictionary<string, ProjectMap> maps =
            new AdvisableDictionary<string, ProjectMap>( System.StringComparer.OrdinalIgnoreCase );

        private readonly ProjectMapChangeProcessor projectMapChangeProcessor = new ProjectMapChangeProcessor();

        /// <summary>
        /// Returns the existing map or adds an empty one, so the first event from either source
        /// creates the entry for that path.
        /// </summary>
        private ProjectMap GetOrCreate( string path )
        {
            if ( this.maps.TryGetValue( path, out var map ) )
            {
                return map;
            }
            else
            {
                map = new ProjectMap( path );
                this.maps.Add( path, map );

                return map;
            }
        }

        [Conditional( @"!Platform(InDebuggerTool)" )]
        private void OnProjectMapChanged( ProjectMap map )
        {
            this.projectMapChangeProcessor.OnProjectMapChangedAsync( map );
        }

        void IDteProjectEventsListener.OnDteProjectChanged( Project dteProject )
        {
            if ( PsDteProjectInfo.TryCreate( dteProject, out PsDteProjectInfo dteProjectInfo ) )
            {
                // We should have a DTE project reference.
                ProjectMap map = this.GetOrCreate( dteProjectInfo.Path );

                map.DteProjectInfo = dteProjectInfo;

                // A map holding only DTE info is not reported here; the later Roslyn event that
                // completes it does the reporting.
                if ( map.RoslynProjects.Count > 0 )
                {
                    this.OnProjectMapChanged( map );
                }
            }
        }

        void IRoslynProjectEventsListener.OnRoslynProjectChanged( Microsoft.CodeAnalysis.Project roslynProject )
        {
            string path = roslynProject.FilePath;

            if ( path != null ) // Ingore projects without paths.
            {
                ProjectMap map = this.GetOrCreate( path );

                // The indexer replaces an earlier snapshot with the same ProjectId, where Add
                // would throw on the duplicate key.
                map.RoslynProjects[roslynProject.Id] = roslynProject;

                if ( map.DteProjectInfo != null )
                {
                    this.OnProjectMapChanged( map );
                }
            }
        }

        void IDteProjectEventsListener.OnDteProjectRemoved( Project dteProject )
        {
            // Removal looks up by GetFullNameSafe, while OnDteProjectChanged keys by
            // PsDteProjectInfo.Path, so the map is found only when the two paths agree.
            string path = dteProject.GetFullNameSafe();

            if ( !string.IsNullOrEmpty( path ) )
            {
                if ( this.maps.TryGetValue( path, out var map ) )
                {
                    map.DteProjectInfo = null;
                    // The map is kept while Roslyn projects remain, so a later DTE event for the
                    // same path reuses it.
                    if ( map.RoslynProjects.Count == 0 )
                    {
                        this.maps.Remove( path );
                    }

                    // The change is reported even when the map was just removed, so the processor
                    // sees it with DteProjectInfo set to null.
                    this.OnProjectMapChanged( map );
                }
            }
        }

        void IRoslynProjectEventsListener.OnRoslynProjectRemoved( Microsoft.CodeAnalysis.Project roslynProject )
        {
            string path = roslynProject.FilePath;

            if ( path != null )
            {
                if ( this.maps.TryGetValue( path, out var map ) )
                {
                    map.RoslynProjects.Remove( roslynProject.Id );

                    // Unlike the DTE case, both halves must be gone before the entry is dropped.
                    if ( map.DteProjectInfo == null && map.RoslynProjects.Count == 0 )
                    {
                        this.maps.Remove( path );
                    }

                    this.OnProjectMapChanged( map );
                }
            }
        }

        /// <summary>
        /// ToImmutableList copies the values, so callers enumerate a snapshot that later dictionary
        /// changes do not affect.
        /// </summary>
        IEnumerable<ProjectMap> IProjectMapSource.GetAll() => this.maps.Values.ToImmutableList();

        void IProjectMapSource.Reset()
        {
            // Maps are cleared without being passed to the change processor.
            this.maps.Clear();
        }
    }
}
