/*
 * Adds one custom attribute to a code element as a short progress task, and describes the change
 * in its caption. The constructor that built the task decides the path Execute takes. With a file
 * code model factory, the language adapter adds the attribute to the model that the factory
 * returns. Otherwise the attribute is added directly to the stored code element.
 */
using System;
using PostSharp.VisualStudio.Services.Language;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Immutable]
    internal class AddCustomAttributeTask : IProgressTask
    {
        [Reference]
        private readonly AttributeDescription attribute;
        private readonly string elementName;
        [Reference]
        private readonly ICodeElement element;
        private readonly string projectName;
        [Reference]
        private readonly ILanguageAdapter languageAdapter;
        /// <summary>
        /// Invoked only when Execute runs. Whether it is null selects the language-adapter path
        /// over the direct code-element path.
        /// </summary>
        private readonly Func<EnvDTE.FileCodeModel> fileCodeModel;

        protected AddCustomAttributeTask( ICodeElement element, string elementName, AttributeDescription attribute )
        {
            this.elementName = elementName;
            this.element = element;
            this.attribute = attribute;
        }

        /// <summary>
        /// Only the project's name is kept. A null project leaves projectName null, which drops the
        /// project clause from Caption.
        /// </summary>
        protected AddCustomAttributeTask(ILanguageAdapter languageAdapter, Func<EnvDTE.FileCodeModel> fileCodeModel, string elementName, AttributeDescription attribute, EnvDTE.Project project )
        {
            this.elementName = elementName;
            this.fileCodeModel = fileCodeModel;
            this.attribute = attribute;
            this.languageAdapter = languageAdapter;
            if ( project != null )
                this.projectName = project.Name;
        }

        public System.Threading.Tasks.Task Execute( IProgressTaskObserver observer, System.Threading.CancellationToken cancellationToken )
        {
            if ( this.fileCodeModel != null )
            {
                var c = this.fileCodeModel();
                this.languageAdapter.AddAttribute(c, this.attribute);

                // For a NewFileCodeModel the file is brought into view. If a document is already
                // open it is activated; otherwise the file is opened in the code view and that
                // window is activated.
                if (c is NewFileCodeModel )
                {
                    if ( c.Parent.Document != null )
                        c.Parent.Document.Activate();
                    else
                        c.Parent.Open(EnvDTE.Constants.vsViewKindCode).Activate();
                }
            }
            else
            {
                this.element.AddAttribute(this.attribute);
            }

            // All the work happens synchronously above, so the task returned is already complete.
            return System.Threading.Tasks.Task.FromResult( true );
        }

        public string Caption
        {
            get
            {
                // For example, attribute name Foo, element name Bar and project Lib give "Add
                // custom attribute [Foo] to Bar in project Lib."; with no project the final clause
                // is left out.
                if ( this.projectName != null )
                    return String.Format( "Add custom attribute [{0}] to {1} in project {2}.",
                        this.attribute.Name, this.elementName, this.projectName );
                else
                    return String.Format( "Add custom attribute [{0}] to {1}.",
                        this.attribute.Name, this.elementName );
            }
        }

        public bool IsLongRunning
        {
            get { return false; }
        }
    }
}
