/*
 * Parameterless callback that returns a code tree node view model when invoked.
 */
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.View.AspectExplorer;

internal delegate CodeTreeNodeViewModel CreateTreeNodeCallback();
