using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    /// <summary>
    /// The options page that gets inserted into the Visual Studio's options dialog.
    /// </summary>
    [ThreadAffine, ComVisible( true ), Guid( "13646ED6-CB1B-4D23-9CA2-12B820D8B7B9" )]
    public class ProblemReportingOptionsPage : OptionsHostPageBase
    {
        public const string Name = "Error Reporting";

        protected override OptionsControl CreateUserControl() => new ProblemReportingOptionsControl();
    }
}
