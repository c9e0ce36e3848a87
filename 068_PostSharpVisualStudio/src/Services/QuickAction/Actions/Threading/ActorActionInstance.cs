/*
 * Builds the progress tasks for a quick action that makes the selected code type derive from a
 * configured base type. If the context project lacks the configured NuGet package, an install task
 * is yielded first. A nested task follows it. That task adds the base type's namespace as a
 * file-level import and then adds the base by its short name. Before adding the base, it removes
 * an explicit System.Object base where one is listed first.
 */
using EnvDTE;
using PostSharp.HQ.NuGet;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.VisualStudio.QuickActions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EnvDTE80;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    class ActorActionInstance : CustomAttributeQuickActionInstance
    {
        public ActorActionInstance( CustomAttributeQuickAction actorAction, QuickActionContext context )
            : base( actorAction, context )
        {
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates it. The package check
        /// happens at that moment, and the install task, when needed, is yielded before the
        /// base-class task.
        /// </summary>
        public override IEnumerable<IProgressTask> GetTasks( bool acceptCache )
        {
            var project = this.Context.Project;
            // When there is no project, installation is skipped and only the base-class task is
            // produced.
            bool installPackage = project != null && !this.Parent.NuGetService.IsPackageInstalled( project,
                                                                                                    this.Parent.Package );
            if ( installPackage )
            {
                yield return this.Parent.NuGetService.CreateInstallPackageTask( project, this.Parent.Package );
            }

            
            // The code element is wrapped lazily, so the task reads it only when it executes. The
            // caption's name, by contrast, is read now, while the iterator runs.
            var element = new Lazy<object>(() => this.Context.CodeElement);
            string elementName = this.Context.CodeElement.FullName;
   

            // The attribute's short name becomes the base class name, and its namespace becomes
            // the import to add.
            yield return new SetBaseClassTask(element, elementName, this.Parent.AttributeShortName, this.Parent.AttributeNamespace);


        }

        /// <summary>
        /// A single-step task that reports fixed values. It cannot be cancelled and never raises
        /// PropertyChanged.
        /// </summary>
        class SetBaseClassTask : IProgressTask, INotifyPropertyChanged
        {
            readonly string baseNamespace;
            readonly string baseName;
            readonly Lazy<object> element;
            readonly string elementName;

            public SetBaseClassTask( Lazy<object> element, string elementName, string baseName, string baseNamespace)
            {
                this.baseNamespace = baseNamespace;
                this.baseName = baseName;
                this.element = element;
                this.elementName = elementName;
            }



            /// <summary>
            /// The namespace import is added first, then the base is added by its short name.
            /// </summary>
            public void Execute()
            {
                AddImport();
                ApplyParentType();
            }

            /// <summary>
            /// Consistent with CanCancel returning false: calling this always throws.
            /// </summary>
            public void Cancel()
            {
                throw new NotSupportedException();
            }

            private void ApplyParentType()
            {
                // A value that is not a CodeElement falls through to the exception at the end, and
                // so does an element that is not a CodeType.
                var codeElement = this.element.Value as CodeElement;
                if (codeElement != null)
                {
                    var codeType = codeElement as CodeType;
                    if (codeType == null)
                        throw new NotSupportedException();

                    // Only the first listed base is inspected. If it is System.Object, it is
                    // removed, and any ArgumentException from the removal is swallowed so the new
                    // base is still added.
                    var baseEnumerator = codeType.Bases.GetEnumeratorSafe();
                    if ( baseEnumerator.MoveNext() )
                    {
                        var firstBase = baseEnumerator.Current as CodeClass;
                        if (firstBase != null && firstBase.FullName == "System.Object")
                        {
                            try
                            {
                                // If the first base class is System.Object, remove it.
                                codeType.RemoveBase( firstBase );
                            }
                            catch (ArgumentException)
                            {
                                // Ignore the exception if the base class cannot be removed.
                            }
                        }
                    }

                    // Add a base class.
                    codeType.AddBase( this.baseName, null );
                    return;

                }

               



                throw new NotSupportedException();
            }

            private void AddImport()
            {
                AddImport( this.baseNamespace );
            }


            /// <summary>
            /// The element may be a FileCodeModel itself, or a CodeElement whose project item
            /// supplies the file's code model. Anything else throws.
            /// </summary>
            private void AddImport( string importName)
            {
                var fileCodeModel = this.element.Value as FileCodeModel;
                if (fileCodeModel == null)
                {

                    var codeElement = this.element.Value as CodeElement;
                    if (codeElement != null)
                        fileCodeModel = codeElement.ProjectItem.FileCodeModel;
                
                    else
                        throw new NotSupportedException();
                    
                }

                // Only top-level elements of the file are scanned for an import with exactly this
                // namespace. A match returns early, so running the task again adds no duplicate.
                var cej = fileCodeModel.CodeElements.GetEnumeratorSafe();
                while (cej.MoveNext())
                {
                    var codeImport = cej.Current as CodeImport;
                    if (codeImport != null && codeImport.Namespace == importName)
                        return; // We found the using statement.
                }


                // We have not found the using statement. Add it.
#pragma warning disable 618
                ((FileCodeModel2) fileCodeModel).AddImport( importName, Type.Missing );
#pragma warning restore 618
            }

            public bool IsVoid
            {
                get { return false; }
            }

            public string Caption
            {
                get
                {
                    return string.Format("Set base class of {0} to {1}.", this.elementName, this.baseName);
                }
            }

            public bool IsLongRunning
            {
                get { return false; }
            }

            public bool CanCancel
            {
                get
                {
                    return false;
                    
                }
            }


            /// <summary>
            /// The accessors are empty: handlers are accepted and dropped, since no property of
            /// this task ever changes.
            /// </summary>
            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { }
                remove { }
            }
        }

        
    }
}
