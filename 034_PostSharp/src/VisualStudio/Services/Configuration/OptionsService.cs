#if ROSLYN_2_0
using Microsoft.CodeAnalysis;
#else
using Roslyn.Utilities;
#endif
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View.Options.General;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Freezable]
    internal partial class OptionsService : AsyncInitializedObject, IOptionsService
    {
        #region Services

        [Reference]
        private IIdeService ideService;
        [Reference]
        private IServiceProvider vsServiceProvider;

        #endregion

        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            RegistryKey psVsRegistry = VSRegistry.RegistryRoot( this.vsServiceProvider, __VsLocalRegistryType.RegType_UserSettings, true );
            this.RegistryKey = psVsRegistry.OpenSubKey( "PostSharp", true ) ?? psVsRegistry.CreateSubKey( "PostSharp" );

            return Task.CompletedTask;
        }

        void IOptionsService.ShowGeneralOptionsPage()
        {
            this.ideService.ShowOptionPage( typeof ( GeneralOptionsPage ) );
        }

        void IOptionsService.ShowLicensingOptionsPage()
        {
            this.ideService.ShowOptionPage( typeof ( View.Options.LicensingOptionsPage ) );
        }

        [Child( DisableBehaviorPropagation = true )]
        public RegistryKey RegistryKey { get; private set; }
        
        
    }
}
