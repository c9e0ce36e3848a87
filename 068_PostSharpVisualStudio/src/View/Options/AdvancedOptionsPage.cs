/*
 * Options page that hosts AdvancedOptionsControl through OptionsHostPageBase, with a fixed Guid
 * and the constant Name "Advanced".
 */
using System.Runtime.InteropServices;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;

namespace PostSharp.VisualStudio.View.Options
{
  [Guid( "B36FF36C-6948-4DDA-8B88-5D823F608B19" )]
  [ExplicitSynchronization]
  public class AdvancedOptionsPage : OptionsHostPageBase<AdvancedOptionsControl>
  {
    public const string Name = "Advanced";
  }
}
