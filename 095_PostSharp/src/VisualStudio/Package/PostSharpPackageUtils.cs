/*
 * Works out whether per-user Visual Studio extensions are enabled and caches the answer in a
 * nullable field, so the check runs at most once per instance.
 */
using System;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell.Settings;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Package
{
    [ThreadAffine]
    internal sealed class PostSharpPackageUtils
    {
        public PostSharpPackageUtils(Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        [Reference] private readonly Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider;
        private bool? perUserExtensionsEnabled;

        public bool PerUserExtensionsEnabled
        {
            get
            {
                if ( !this.perUserExtensionsEnabled.HasValue )
                {
                    try
                    {
                        // A non-administrator is always treated as having per-user extensions
                        // enabled; only administrators read the EnableAdminExtensions value of the
                        // ExtensionManager collection in the user settings store.
                        if ( !PrivilegesHelpers.IsUserAnAdmin() )
                        {
                            this.perUserExtensionsEnabled = true;
                        }
                        else
                        {
                            SettingsManager sManager = new ShellSettingsManager( this.serviceProvider );
                            SettingsStore store = sManager.GetReadOnlySettingsStore( SettingsScope.UserSettings );
                            this.perUserExtensionsEnabled = store.GetBoolean( "ExtensionManager", "EnableAdminExtensions" );
                        }
                    }
                    catch ( Exception e )
                    {
                        // Any failure is reported and true is cached as the answer, so the lookup
                        // is not retried.
                        ExceptionHandler.OnException( e );
                        this.perUserExtensionsEnabled = true;
                    }
                }

                return this.perUserExtensionsEnabled.Value;
            }
        }
    }
}
