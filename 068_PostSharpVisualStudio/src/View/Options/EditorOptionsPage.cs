/*
 * Options page that hosts EditorOptionsControl through OptionsHostPageBase, with a fixed Guid and
 * the constant Name "Features".
 */
using System.Runtime.InteropServices;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;

namespace PostSharp.VisualStudio.View.Options
{
  [Guid( "1031F063-0105-4592-B27E-CBE800DBCFA0" )]
  [ExplicitSynchronization]
  public class EditorOptionsPage : OptionsHostPageBase<EditorOptionsControl>
  {
    public const string Name = "Features";
  }
}
