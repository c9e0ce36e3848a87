using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The options pages and the editor read the options from the package's service repository; a page edits a copy
    // (GetEditable), sets its properties and saves it: the values go to the registry key of the options service, and
    // the options that the rest of the package holds see them.
    public sealed class OptionsTests
    {
        public sealed class TestOptionsService : AsyncInitializedObject, IOptionsService
        {
            public static readonly string KeyName = @"Software\PostSharpTests\" + Guid.NewGuid().ToString( "N" );

            // Initialized once constructed, as the options the service hands out wait for it.
            public TestOptionsService() => this.BeginInitialize();

            public void ShowGeneralOptionsPage() => throw new NotSupportedException();

            public void ShowLicensingOptionsPage() => throw new NotSupportedException();

            public RegistryKey RegistryKey { get; } = Registry.CurrentUser.CreateSubKey( KeyName );
        }

        static OptionsTests()
        {
            // In place of the catalogue's options service, which reads the IDE's registry root.
            OwnServiceRepository.RunTimeInstance.Catalogue[typeof(IOptionsService)] = new List<Type> { typeof(TestOptionsService) };
        }

        [Fact]
        public async Task SavedOptionsReachTheRegistryAndTheSharedOptions()
        {
            var options = new CodeEditorOptions();
            await options.WhenInitializedAsync();
            Assert.False( options.ShowTooltips );
            Assert.Throws<InvalidOperationException>( () => options.Save() );

            var editable = (IEditorOptions) options.GetEditable();
            editable.ShowTooltips = true;
            editable.Save();

            Assert.True( options.ShowTooltips );
            var service = (IOptionsService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IOptionsService) );
            Assert.Equal( "True", service.RegistryKey.OpenSubKey( nameof(CodeEditorOptions) ).GetValue( nameof(IEditorOptions.ShowTooltips) ) );

            // A new session reads them back, and a value it cannot convert gives the default.
            service.RegistryKey.OpenSubKey( nameof(CodeEditorOptions), true ).SetValue( nameof(IEditorOptions.ShowAssistant), "maybe" );
            var reloaded = new CodeEditorOptions();
            await reloaded.WhenInitializedAsync();
            Assert.True( reloaded.ShowTooltips );
            Assert.False( reloaded.ShowAssistant );

            Registry.CurrentUser.DeleteSubKeyTree( TestOptionsService.KeyName );
        }
    }
}
