using Microsoft.Win32;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Component able to store the visibility of each reference (class, method, property, field).
    /// </summary>
    [ReaderWriterSynchronized]
    internal class VisibilityManager : IAttachable
    {
        [Reference]
        private RegistryKey registryKey;

        public VisibilityManager( IOptionsService optionsService, string registryKeyName )
        {
            this.registryKey = optionsService.RegistryKey.OpenSubKey( registryKeyName, true ) ??
                              optionsService.RegistryKey.CreateSubKey( registryKeyName );
        }

        /// <summary>
        /// Gets the visibility of a code element.
        /// </summary>
        /// <param name="registryKeyName">
        /// The key in the the registry, which is a concatenation of project name, class name, and method signature 
        /// in the form "ProjectName/ClassName/MethodSignature".
        /// </param>
        /// <returns>
        /// The visibility, that can be <see cref="VS.Visibility.Visible"/>, <see cref="VS.Visibility.Ignored"/>, or <see cref="VS.Visibility.Hidden"/>,
        /// or <b>null</b>.
        /// </returns>
        [Reader]
        public string GetVisibility(string registryKeyName)
        {
            if ( this.registryKey == null)
            {
                return null;
            }

            return this.registryKey.GetValue( registryKeyName, null ) as string;

        }

        /// <summary>
        /// Sets the visibility of a code element.
        /// </summary>
        /// <param name="registryKeyName">The "registryKey" as specified in the <see cref="GetVisibility"/> method.</param>
        /// <param name="visibility">a visibility string ("visible", "ignored" or "invisible").</param>
        [Writer]
        public void SetVisibility( string registryKeyName, string visibility)
        {
            // Skip if it's the same value.
            if (visibility.Equals( this.GetVisibility( registryKeyName )))
            {
                return;
            }

            this.registryKey?.SetValue( registryKeyName, visibility );
        }

        [Writer]
        public void Clear()
        {
            foreach (var valueName in this.registryKey.GetValueNames() )
            {
                this.registryKey.DeleteValue( valueName );
            }
        }

        [Writer]
        public void Dispose()
        {
            this.registryKey?.Dispose();
        }
    }
}
