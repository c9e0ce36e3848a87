/*
 * Groups what is known about one project file: its path, the Roslyn projects mapped to it by
 * ProjectId, and its DTE project information. ReaderWriterSynchronized makes reads of this state
 * need a read lock and writes a write lock.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using NuGet.Versioning;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Services;
using System.IO;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    [ReaderWriterSynchronized]
    internal sealed class ProjectMap
    {
        private readonly string path;
        private PsDteProjectInfo dteProjectInfo;

        public ProjectMap( string path )
        {
            this.path = path;
        }

        /// <summary>
        /// With the Reference relationship, the Project values are only referenced and are not
        /// owned as children of this map.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        public AdvisableDictionary<ProjectId, Project> RoslynProjects { get; } = new AdvisableDictionary<ProjectId, Project>();

        public string Path => this.path;

        public PsDteProjectInfo DteProjectInfo
        {
            get => this.dteProjectInfo;
            set => this.dteProjectInfo = value;
        }
    }
}
