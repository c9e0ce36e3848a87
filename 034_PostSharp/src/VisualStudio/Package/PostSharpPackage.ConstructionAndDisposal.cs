/*
 * Construction, registry setup and shutdown for the package. The constructor claims the static
 * Instance slot and prepares the imported services and the property-page factories. The Code
 * Analysis helpers write per-user registry keys that attach a property page to project types, and
 * they load a related package when needed. Dispose and ShutdownExtensionServices dispose the
 * synchronous and asynchronous extension services. The changed-handler helpers maintain an event
 * delegate list that threads can update without a lock.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.Options.General;
using PostSharp.VisualStudio.View.PropertyPages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TaskStatus = Microsoft.VisualStudio.Shell.TaskListItem;

namespace PostSharp.VisualStudio.Package
{
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        public PostSharpPackage()
        {
            // CompareExchange stores this only while Instance is still null, so a second package
            // object throws and the first one stays registered.
            if ( Interlocked.CompareExchange( ref Instance, this, null ) != null )
            {
                throw new InvalidOperationException();
            }

            // The component model cache path is computed on first use.
            this.componentModelCachePath = new Lazy<string>( this.GetComponentModelCachePath );
            this.services = new ImportedServices();
            this.InitializePropertyPages();
        }

        private AsyncRef<ToolWindowManager> GetToolWindowManagerRef()
        {
            return this.toolWindowManager;
        }

        private void SetToolWindowManagerRef( AsyncRef<ToolWindowManager> value )
        {
            this.toolWindowManager = value;
        }

        [PostSharp.Patterns.Model.Child]
        private ErrorMessageBoxHandler errorMessageBoxHandler
        {
            get { return this.errorMessageBoxHandler2; }
            set { this.errorMessageBoxHandler2 = value; }
        }

        private void InitializePropertyPages()
        {
            this.propertyPageFactory = PropertyPageFactory.RegisterPropertyPage( typeof ( MainPropertyPage ) );
            this.solutionPageFactory = PropertyPageFactory.RegisterPropertyPage( typeof ( GeneralSolutionOptionsPage ) );
        }


        private void InstallFxcopPropertyPage()
        {
            this.AddCodeAnalysisPropertyPages();
        }

        /// <summary>
        /// Does its work only when the package identified by packageGuid is installed. It registers
        /// the Code Analysis page for the csharpProject and webSite project type ids with page
        /// order 3, then loads the rule set editor package if it is installed but not yet loaded.
        /// ThrowOnFailure turns a failing HRESULT from IsPackageInstalled into an exception.
        /// </summary>
        private void AddCodeAnalysisPropertyPages()
        {
            // Add property pages for FxCop settings.
            Guid packageGuid = new Guid( "72391CE3-743A-4a55-8927-4217541F6517" );
            Guid csharpProject = new Guid( "FAE04EC0-301F-11d3-BF4B-00C04F79EFBC" );
            Guid keyCodeAnalysisWCFManagedExtension = new Guid( "984AE51A-4B21-44E7-822C-DD5E046893EF" );
            Guid webSite = new Guid( "F184B08F-C81C-45f6-A57F-5ABD9991F28F" );
            int packageIsInstalled;
            ErrorHandler.ThrowOnFailure( this.shell.IsPackageInstalled( ref packageGuid, out packageIsInstalled ) );
            if ( ( packageIsInstalled != 0 ) )
            {
                // Added Code Analysis to managed project type.
                TraceUtility.TraceInformation( "Adding property panes for Code Analysis." );
                this.InstallPropertyPage( new[] { csharpProject, webSite }, keyCodeAnalysisWCFManagedExtension, 3, "Code Analysis" );

                // Is the rule set editor package installed?: B20604B0-72BC-4953-BB92-95BF26D30CFA
                Guid ruleSetEditorPackage = new Guid( "B20604B0-72BC-4953-BB92-95BF26D30CFA" );
                int guidExists;
                IVsShell shell = this.shell;
                Guid tmpGuid = ruleSetEditorPackage;
                ErrorHandler.ThrowOnFailure( shell.IsPackageInstalled( ref tmpGuid, out guidExists ) );

                if ( guidExists != 0 )
                {
                    IVsPackage loadedRuleSetEditorPackage;
                    // A null package out value means the package is not loaded yet, and that
                    // triggers LoadPackage.
                    this.shell.IsPackageLoaded( ref ruleSetEditorPackage, out loadedRuleSetEditorPackage );
                    if ( loadedRuleSetEditorPackage == null )
                    {
                        IVsShell shell1 = this.shell;
                        tmpGuid = ruleSetEditorPackage;
                        int hr = shell1.LoadPackage( ref tmpGuid, out loadedRuleSetEditorPackage );
                        // Zero is S_OK; any other HRESULT is only traced, not thrown.
                        if ( hr == 0 )
                        {
                            TraceUtility.TraceInformation( "Successfully loaded package 'Code Analysis Rule Set Editor'." );
                        }
                        else
                        {
                            TraceUtility.TraceInformation( "Failed to load package 'Code Analysis Rule Set Editor'." );
                        }
                    }
                }
            }
            else
            {
                TraceUtility.TraceInformation( "Code Analysis is not installed. Don't add property panes." );
            }
        }

        /// <summary>
        /// For each project type, writes the key Projects\{type}\ConfigPropertyPages\{page} under
        /// the application root. The key gets a DWORD PageOrder value and the display name as its
        /// default value (the null value name).
        /// </summary>
        private void InstallPropertyPage( Guid[] projectTypesGuid, Guid propertyPageGuid, int pageOrder, string name )
        {
            foreach ( Guid projectGuid in projectTypesGuid )
            {
                using ( RegistryKey registryKey =
                    OpenWritableRegistryKey( this.GetKeyName( $@"Projects\{{{projectGuid}}}\ConfigPropertyPages\{{{propertyPageGuid}}}" ) ) )
                {
                    TraceUtility.TraceInformation( "Writing registry key '{0}'", registryKey.ToString() );
                    registryKey.SetValue( "PageOrder", pageOrder, RegistryValueKind.DWord );
                    registryKey.SetValue( null, name, RegistryValueKind.String );
                }
            }
        }

        private static RegistryKey OpenWritableRegistryKey( string keyName )
        {
            // Opens the key for writing, or creates it when it does not exist yet; either way the
            // key lives under HKEY_CURRENT_USER.
            return Registry.CurrentUser.OpenSubKey( keyName, true ) ?? Registry.CurrentUser.CreateSubKey( keyName );
        }

        /// <summary>
        /// RegistryKey.Name begins with the hive name, e.g. "HKEY_CURRENT_USER\Software\X". Cutting
        /// everything up to the first backslash leaves "Software\X\" plus subKey, a path relative
        /// to the hive that can be opened under Registry.CurrentUser.
        /// </summary>
        private string GetKeyName( string subKey )
        {
            string s = ApplicationRegistryRoot.Name + "\\" + subKey;
            var index = s.IndexOf( '\\' );

            return s.Substring( index + 1 );
        }
        /// <summary>
        /// Reads a version string such as "1.2.3" from the file and trims surrounding whitespace;
        /// any failure, whether in reading or in parsing, returns null.
        /// </summary>
        private static Version ReadVersionFile( string file )
        {
            try
            {
                return new Version( File.ReadAllText( file ).Trim() );
            }
            catch ( Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Extension services are disposed before the base package is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.DisposeImpl();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Timed and traced; when services is null, nothing is disposed and the skip is traced.
        /// </summary>
        private void DisposeImpl()
        {
            using ( var timer = TraceUtility.StartStopwatch( "Disposing the Package" ) )
            {
                // Disposing of services
                timer.TraceDeep( "Disposing of disposable extension services ..." );
                ImportedServices services = this.services;
                if ( services != null )
                {
                    DisposeAll( services.ExtensionServices );

                    // We don't await them as the extension needs to be loaded synchronously from the UI thread
                    DisposeAll( services.AsyncExtensionServices );
                }
                else { timer.TraceDeep( "Disposing of disposable extension services has been skipped" ); }
                timer.TraceDeep( "Disposing of disposable extension services has completed" );
            }
        }

        /// <summary>
        /// A null list is ignored. An exception from one service's Dispose propagates and leaves
        /// the remaining services in the list undisposed.
        /// </summary>
        internal static void DisposeAll<T>( IReadOnlyList<T> disposableServices ) where T : IDisposable
        {
            if ( disposableServices != null )
            {
                foreach ( var service in disposableServices )
                {
                    service.Dispose();
                }
            }
        }

        /// <summary>
        /// Lock-free add: combine the handler with the current list and publish the result only if
        /// the field still holds that list. If another thread changed the field first,
        /// CompareExchange returns the newer list, which differs from previous, so the loop retries
        /// with it.
        /// </summary>
        private void AddChangedHandler( EventHandler value )
        {
            EventHandler current = this.changedHandlers;
            EventHandler previous;
            do
            {
                previous = current;
                EventHandler combined = (EventHandler) Delegate.Combine( previous, value );
                current = Interlocked.CompareExchange( ref this.changedHandlers, combined, previous );
            }
            while ( current != previous );
        }

        /// <summary>
        /// Uses the same retry loop as adding, with Delegate.Remove; removing a handler that is not
        /// in the list leaves the list unchanged.
        /// </summary>
        private void RemoveChangedHandler( EventHandler value )
        {
            EventHandler current = this.changedHandlers;
            EventHandler previous;
            do
            {
                previous = current;
                EventHandler remaining = (EventHandler) Delegate.Remove( previous, value );
                current = Interlocked.CompareExchange( ref this.changedHandlers, remaining, previous );
            }
            while ( current != previous );
        }

        /// <summary>
        /// The handler must be an EventHandler; any other delegate type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private void RaiseChangedHandler( Delegate handler, object sender, EventArgs e )
        {
            ( (EventHandler) handler )( sender, e );
        }

        /// <summary>
        /// Adds the item to the task provider and brings the error list to the front so the item is
        /// visible.
        /// </summary>
        private void AddTask2( TaskStatus task )
        {
            this.TaskProvider.Tasks.Add( task );
            this.errorList.BringToFront();
        }

        /// <summary>
        /// Flushes feature-usage metrics before disposing the synchronous and then the asynchronous
        /// extension services.
        /// </summary>
        private void ShutdownExtensionServices()
        {
            PostSharp.Settings.Ceip.MetricsUtilities.FlushFeatureUsage(false);
            DisposeAll( this.services.ExtensionServices );
            DisposeAll( this.services.AsyncExtensionServices );
        }

    }
}
