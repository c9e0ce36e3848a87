/*
 * Declares an options page that hosts a GeneralOptionsControl. All of its behavior comes from the
 * shared host base, and its Name constant labels it.
 */
using System;
using System.ComponentModel.Composition;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Microsoft.Internal.VisualStudio.PlatformUI;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.VisualStudio.Sdk;
using PostSharp.VisualStudio.Sdk.Globalization;
using Microsoft.VisualStudio.Shell;
using System.Runtime.CompilerServices;


namespace PostSharp.VisualStudio.View.Options
{
  /// <summary>
  /// The fixed GUID gives the page type a stable COM identity.
  /// </summary>
  [Guid( "8A81F774-2A42-4DE7-A35C-1B6AE5B91BDB" )]
  [PostSharp.Patterns.Threading.ThreadAffine]
  public class GeneralOptionsPage : OptionsHostPageBase<GeneralOptionsControl>
  {
    public const string Name = "General";
  }
}
