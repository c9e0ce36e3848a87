using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    /// <summary>
    /// The options page that gets inserted into the Visual Studio's options dialog.
    /// </summary>
    [ThreadAffine, ComVisible( true ), Guid( "CE8924E4-75FC-4950-A1DC-8B4943E35BD8" )]
    public class LicensingOptionsPage : OptionsHostPageBase
    {
        public const string Name = "License";

        protected override OptionsControl CreateUserControl() => new LicensingOptionsControl();
    }

}
