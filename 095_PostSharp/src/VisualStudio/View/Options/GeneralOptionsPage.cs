/*
 * Adds a General page to the Visual Studio options dialog on top of OptionsHostPageBase; each
 * CreateUserControl call returns a new GeneralOptionsControl, and the optionsService field is
 * marked for MEF import.
 */
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine, ComVisible( true ), Guid( "8A81F774-2A42-4DE7-A35C-1B6AE5B91BDB" )]
    public class GeneralOptionsPage : OptionsHostPageBase
    {
        public const string Name = "General";

        [Import]
        private IOptionsService optionsService;

        protected override OptionsControl CreateUserControl() 
            => new GeneralOptionsControl();
    }
}
