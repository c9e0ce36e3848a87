/*
 * Declares an options page, named by its Name constant, that hosts a CeipOptionsControl through
 * the shared base.
 */
using PostSharp.Patterns.Threading;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace PostSharp.VisualStudio.View.Options
{
  [Guid( "7FB3E9AD-D539-46B9-BFA7-EBA70CD60BE6" )]
  [ThreadAffine]
  public class CeipOptionsPage : OptionsHostPageBase<CeipOptionsControl>
  {
    public const string Name = "Feedback";
  }
}
