/*
 * Checks that the compiled-images manager lists the versions registered as subkeys of
 * CompiledImages under the machine's settings key in Mono's emulated registry. The test empties
 * that key by deleting its directory and registers two versions. It reads them back, then deletes
 * one subkey and checks that Refresh drops it.
 */
using System.IO;
using System.Linq;
using PostSharp.Platform;
using PostSharp.Sdk.User;
using PostSharp.Settings.CompiledImages;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Settings.Tests
{
    // The versions of compiled images that the IDE's Compiled Images page lists: those the installer registered under
    // the machine's settings key (Mono's emulated HKLM, under the MONO_REGISTRY_PATH of test.runsettings).
    public class CompiledImagesManagerTests
    {
        /// <summary>
        /// Creates or opens the version's subkey and writes one DWORD value named after the
        /// assembly.
        /// </summary>
        private static void Register( string version, string assemblyName )
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( true, true, @"CompiledImages\" + version ) )
            {
                key.SetDWordValue( assemblyName, 3 );
            }
        }

        [Fact]
        public void ListsTheRegisteredVersions()
        {
            string machine = System.Environment.GetEnvironmentVariable( "MONO_REGISTRY_PATH" );
            // The emulated machine hive must be set for the run, or the key path built below would
            // point nowhere.
            Assert.False( string.IsNullOrEmpty( machine ) );
            string compiledImagesKey = Path.Combine( machine, "LocalMachine", "software", "brinemex", "postsharp 3", "compiledimages" );
            // Deleting the key's directory gives an empty start, since earlier runs may have left
            // versions behind.
            if ( Directory.Exists( compiledImagesKey ) )
            {
                Directory.Delete( compiledImagesKey, true );
            }

            Assert.Empty( new CompiledImagesManager().InstalledVersions );

            Register( "6.1.12", "PostSharp.Compiler.Engine, Version=6.1.12.0, ProcessorArchitecture=MSIL" );
            Register( "6.1.13", "PostSharp.Compiler.Engine, Version=6.1.13.0, ProcessorArchitecture=MSIL" );
            CompiledImagesManager manager = new CompiledImagesManager();
            // The list is sorted before comparing, because the order of the listed versions is not
            // what is checked.
            Assert.Equal( new[] { "6.1.12", "6.1.13" }, manager.InstalledVersions.OrderBy( v => v ) );

            using ( IRegistryKey key = UserSettings.OpenRegistryKey( true, true, "CompiledImages" ) )
            {
                key.DeleteSubKey( "6.1.12" );
            }

            // Refresh makes the existing manager read the key again, and the deleted subkey is
            // gone from its list.
            manager.Refresh();
            Assert.Equal( new[] { "6.1.13" }, manager.InstalledVersions );
        }
    }
}
