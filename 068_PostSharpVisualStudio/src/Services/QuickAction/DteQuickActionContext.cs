/*
 * Carries a DTE code element and its file code model for the quick-action evaluators, and hands
 * the hierarchy and a DteCodeElement wrapper of the element to the base context.
 */
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.HQ;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  class DteQuickActionContext : QuickActionContext
  {
    public CodeElement CodeElement { get; set; }

    // ReSharper disable once RedundantPropertyName
    public FileCodeModel FileCodeModel { get; private set; }


    /// <summary>
    /// All three arguments are required, and the raw CodeElement is kept alongside the wrapper so
    /// evaluators can use DTE interfaces directly.
    /// </summary>
    internal DteQuickActionContext([Required] IVsHierarchy hierarchy, [Required]  FileCodeModel fileCodeModel,
      [Required] CodeElement codeElement)
      : base(hierarchy, new DteCodeElement(codeElement))
    {
      this.CodeElement = codeElement;
      this.FileCodeModel = fileCodeModel;
    }
  }
}
