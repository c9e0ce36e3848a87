/*
 * Callback taking a target location, which may be null.
 */
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.QuickInfo;

public delegate void NavigateCallback(ICodeLocation? targetDeclaration);
