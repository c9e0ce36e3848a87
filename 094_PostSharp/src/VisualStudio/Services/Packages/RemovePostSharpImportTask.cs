/*
 * Removes a project's PostSharp build integration as a progress task. Execute runs the work on the
 * thread pool, which checks that the DTE project is a VSProject with a project accessor, then
 * edits the MSBuild XML inside the accessor's write callback. The edit deletes the
 * DontImportPostSharp property and the postsharp.targets import, then saves the project and
 * refreshes the VSProject.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Utils;
using VSLangProj;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    internal sealed class RemovePostSharpImportTask : IProgressTask
    {
        [Reference]
        private readonly EnvDTE.Project project;

        public RemovePostSharpImportTask( [NotNull] EnvDTE.Project project )
        {
            this.project = project;
        }

        public string Caption => $"Remove PostSharp import from project {this.project.Name}.";

        public bool IsLongRunning => false;

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // The token only keeps the work from starting; once running, RemovePostSharp never
            // checks it.
            return Task.Run( () => this.RemovePostSharp(), cancellationToken );
        }

        private void RemovePostSharp()
        {
            VSProject vsProject = this.project.Object as VSProject;
            if ( vsProject == null )
            {
                throw new UserException( $"Project {this.project.Name} is not supported." );
            }

            IProjectAccessor projectAccessor = this.project.GetProjectAccessor();

            if ( projectAccessor == null )
            {
                throw new UserException( $"Cannot remove PostSharp from project {this.project.Name}" );
            }

            // The callback argument is cast to an MSBuild evaluation project, so an accessor
            // supplying another type makes the cast throw.
            projectAccessor.ExecuteWrite(
                this.project,
                msBuildProject => RemovePostSharp( (Microsoft.Build.Evaluation.Project) msBuildProject ) );

            // Runs only after ExecuteWrite returns, so saving follows the XML edits.
            this.project.Save( "" );

            vsProject.Refresh();
        }

        private static void RemovePostSharp( Microsoft.Build.Evaluation.Project msBuildProject )
        {
            // Remove DontImportPostSharp.
            ProjectPropertyElement dontImportProperty = msBuildProject.Xml.Properties.SingleOrDefault( p => p.Name == "DontImportPostSharp" );

            // SingleOrDefault throws if DontImportPostSharp is declared more than once; a property
            // without a parent is left alone.
            if ( dontImportProperty != null && dontImportProperty.Parent != null )
            {
                dontImportProperty.Parent.RemoveChild( dontImportProperty );
            }

            // Remove Import element.
            ProjectImportElement importElement = msBuildProject.Xml.Imports.SingleOrDefault( i => i.Project.EndsWith( "postsharp.targets", StringComparison.OrdinalIgnoreCase ) );

            if ( importElement != null && importElement.Parent != null )
            {
                // Read before RemoveChild so the enclosing group is still known after the import
                // is detached.
                ProjectImportGroupElement importGroupElement = importElement.Parent as ProjectImportGroupElement;

                importElement.Parent.RemoveChild( importElement );

                if ( importGroupElement != null && importGroupElement.Parent != null )
                {
                    // For example, a group holding only the PostSharp import is removed as well,
                    // while a group with other imports stays.
                    if ( !importGroupElement.Children.Any() )
                    {
                        importGroupElement.Parent.RemoveChild( importGroupElement );
                    }
                }
            }

            // Flags the project for re-evaluation after its XML changed.
            msBuildProject.MarkDirty();
        }
    }
}
