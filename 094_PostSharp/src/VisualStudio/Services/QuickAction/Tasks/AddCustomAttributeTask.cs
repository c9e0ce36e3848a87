/*
 * Adds a custom attribute to a code element as a progress task, working in one of two modes fixed
 * by the constructor used. One constructor applies the attribute directly through an ICodeElement.
 * The other goes through a language adapter and a FileCodeModel factory, and can name the project
 * for the caption. Execute picks the mode by whether the factory was supplied and does all its
 * work before returning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class AddCustomAttributeTask : IProgressTask
    {
        [Reference]         private readonly AttributeDescription attribute;
        private readonly    string                 elementName;
        [Reference]         private readonly        ICodeElement           element;
        private readonly    string                 projectName;
        [Reference]         private readonly ILanguageAdapter languageAdapter;
        /// <summary>
        /// Invoked only inside Execute, so the FileCodeModel is fetched when the task runs rather
        /// than when it is built.
        /// </summary>
        private readonly    Func<FileCodeModel>     fileCodeModel;

        public AddCustomAttributeTask( ICodeElement element, string elementName, AttributeDescription attribute )
        {
            this.elementName = elementName;
            this.element = element;
            this.attribute = attribute;
        }

        /// <summary>
        /// Leaves element null; when project is null, projectName stays null as well, which selects
        /// the shorter caption.
        /// </summary>
        public AddCustomAttributeTask( ILanguageAdapter languageAdapter, Func<FileCodeModel> fileCodeModel, string elementName, AttributeDescription attribute, Project project )
        {
            this.elementName = elementName;
            this.fileCodeModel = fileCodeModel;
            this.attribute = attribute;
            this.languageAdapter = languageAdapter;

            if ( project != null )
            {
                this.projectName = project.Name;
            }
        }

        public Task Execute( IProgressTaskObserver observer, CancellationToken cancellationToken )
        {
            // The first constructor leaves fileCodeModel null and sets element, while the second
            // does the reverse, so this null test routes each instance to the member it actually
            // has.
            if ( this.fileCodeModel != null )
            {
                this.languageAdapter.AddAttribute( this.fileCodeModel(), this.attribute );
            }
            else
            {
                this.element.AddAttribute( this.attribute );
            }

            // The attribute has already been added by this point, so an already-completed task is
            // returned.
            return Task.FromResult( true );
        }

        public string Caption
        {
            get
            {
                if ( this.projectName != null )
                {
                    // For attribute Name "Log", elementName "Foo" and project "App", this gives
                    // "Add custom attribute [Log] to Foo in project App."
                    return string.Format( "Add custom attribute [{0}] to {1} in project {2}.", this.attribute.Name, this.elementName, this.projectName );
                }
                else
                {
                    return string.Format( "Add custom attribute [{0}] to {1}.", this.attribute.Name, this.elementName );
                }

            }
        }

        public bool IsLongRunning
        {
            get { return false; }
        }
    }
}
