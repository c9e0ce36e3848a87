/*
 * Inserts one custom attribute into source code as a progress task, by one of two paths chosen by
 * which constructor built the task. If a code-model delegate was supplied, the model is fetched
 * only when Execute runs and the language adapter adds the attribute to it; otherwise the
 * attribute goes straight onto the stored code element. When the model is a newly created file,
 * its parent item is brought forward, opening it in code view if it has no document. The work runs
 * synchronously and Execute returns an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using ThreadState = System.Threading.ThreadState;

namespace PostSharp.VisualStudio.Services.QuickAction.Tasks
{
    [Aggregatable(IsImplicitlyAggregatable = false)]
    [Immutable]
    internal class AddCustomAttributeTask : IProgressTask
    {
        [Reference] private readonly ILanguageAdapter languageAdapter;
        [Reference] private readonly ICodeElement element;
        /// <summary>
        /// Called only inside Execute, so the model is obtained when the task runs, not when it is
        /// built; null when the element constructor was used.
        /// </summary>
        private readonly Func<FileCodeModel> fileCodeModel;
        private readonly string elementName;
        /// <summary>
        /// Stays null unless a project is passed, which selects the caption without the project
        /// suffix.
        /// </summary>
        private readonly string projectName;
        [Reference] private readonly AttributeDescription attribute;

        public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
        {
            // Only the second constructor sets this delegate, so a null here means the element
            // path.
            if (this.fileCodeModel != null)
            {
                var codeModel = this.fileCodeModel();
                this.languageAdapter.AddAttribute(codeModel, this.attribute);

                if (codeModel is NewFileCodeModel)
                {
                    // If the file is newly created, we must activate its parent.

                    if (codeModel.Parent.Document != null)
                    {
                        codeModel.Parent.Document.Activate();
                    }
                    else
                    {
                        // With no open document, the item is opened in code view and the returned
                        // window activated.
                        codeModel.Parent.Open(EnvDTE.Constants.vsViewKindCode).Activate();
                    }
                }
            }
            else
            {
                this.element.AddAttribute(this.attribute);
            }
            return Task.FromResult(true);
        }

        public string Caption
            => this.projectName != null ? $"Add custom attribute [{this.attribute.Name}] to {this.elementName} in project {projectName}." : $"Add custom attribute [{this.attribute.Name}] to {this.elementName}.";

        public bool IsLongRunning => false;

        public AddCustomAttributeTask(ICodeElement element, string elementName, AttributeDescription attribute)
        {
            this.elementName = elementName;
            this.element = element;
            this.attribute = attribute;
        }

        public AddCustomAttributeTask(ILanguageAdapter languageAdapter, Func<FileCodeModel> fileCodeModel, string elementName, AttributeDescription attribute, Project project)
        {
            this.elementName = elementName;
            this.fileCodeModel = fileCodeModel;
            this.attribute = attribute;
            this.languageAdapter = languageAdapter;

            if (project != null)
            {
                this.projectName = project.Name;
            }
        }
    }
}
