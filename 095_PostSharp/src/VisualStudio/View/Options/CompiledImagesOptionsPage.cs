using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    /// <summary>
    /// The options page that gets inserted into the Visual Studio's options dialog.
    /// </summary>
    [ThreadAffine, ComVisible( true ), Guid( "9071F1DC-407F-4617-A1EC-4B28AA5F5234" )]
    public class CompiledImagesOptionsPage : OptionsHostPageBase
    {
        public const string Name = "Compiled Images";

        protected override OptionsControl CreateUserControl() => new CompiledImagesOptionsControl();
    }
}
