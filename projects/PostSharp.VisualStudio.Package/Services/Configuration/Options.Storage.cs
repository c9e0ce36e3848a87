using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration
{
    // What the woven aspects give Options: the empty value dictionary ([Child]), the start of the initialization, the write lock of [Synchronized] that
    // Save takes on the peer, and [OptionsProperty] on the properties of the option classes (not woven here): their
    // values are read from the dictionary once it is loaded or exchanged, and written back to it before it is saved,
    // with the aspect's conversions and its usage report of a changed value.
    internal abstract partial class Options
    {
        private readonly object writeLock = new object();

        /// <summary>
        /// The option classes have no constructor in any part (the locator creates them): the registry subkey of
        /// their values is named after the class (its name is lost), and the options service that holds the
        /// registry key comes from the package's service repository, as its import would set it.
        /// </summary>
        protected Options()
        {
            this.Values = new AdvisableDictionary<string, string>();
            this.registryKeyName = this.GetType().Name;
            this.OptionsService = (IOptionsService) OwnServiceRepository.RunTimeInstance?.GetService( typeof(IOptionsService) );

            // What [AsyncInitializedObjectAspect] does once the instance is constructed (the option classes have no
            // constructor of their own), once the imported options service is initialized, as the import waits for it.
            _ = this.InitializeAfterOptionsServiceAsync();
        }

        private async Task InitializeAfterOptionsServiceAsync()
        {
            try
            {
                if ( this.OptionsService is IAsyncInitializedService optionsService )
                {
                    await optionsService.WhenInitializedAsync();
                }
            }
            finally
            {
                this.BeginInitialize();
            }
        }

        internal IDisposable AcquireWriteLock()
        {
            Monitor.Enter( this.writeLock );
            return new LockRelease( this.writeLock );
        }

        private sealed class LockRelease : IDisposable
        {
            private object lockObject;

            public LockRelease( object lockObject ) => this.lockObject = lockObject;

            public void Dispose()
            {
                var lockObject = Interlocked.Exchange( ref this.lockObject, null );
                if ( lockObject != null )
                    Monitor.Exit( lockObject );
            }
        }

        private PropertyInfo[] GetOptionProperties()
        {
            var properties = new System.Collections.Generic.List<PropertyInfo>();
            for ( var type = this.GetType(); type != typeof(Options) && type != null; type = type.BaseType )
            {
                foreach ( var property in type.GetProperties( BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly ) )
                {
                    if ( property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 &&
                         !property.IsDefined( typeof(ImportBaseAttribute), true ) )
                    {
                        properties.Add( property );
                    }
                }
            }

            return properties.ToArray();
        }

        private static object GetDefaultValue( Type type ) => type.IsValueType ? Activator.CreateInstance( type ) : null;

        private void ReadProperties()
        {
            foreach ( var property in this.GetOptionProperties() )
            {
                object value;
                if ( this.Values.TryGetValue( property.Name, out var text ) && text != null )
                {
                    try
                    {
                        value = property.PropertyType.IsEnum
                            ? Enum.Parse( property.PropertyType, text, true )
                            : Convert.ChangeType( text, property.PropertyType, CultureInfo.InvariantCulture );
                    }
                    catch
                    {
                        value = GetDefaultValue( property.PropertyType );
                    }
                }
                else
                {
                    value = GetDefaultValue( property.PropertyType );
                }

                property.SetValue( this, value );
            }
        }

        private void WriteProperties()
        {
            foreach ( var property in this.GetOptionProperties() )
            {
                if ( !this.Values.TryGetValue( property.Name, out var oldText ) )
                {
                    oldText = Convert.ToString( GetDefaultValue( property.PropertyType ), CultureInfo.InvariantCulture );
                }

                var text = Convert.ToString( property.GetValue( this ), CultureInfo.InvariantCulture );
                if ( oldText == text && !this.Values.ContainsKey( property.Name ) )
                    continue;

                this.Values[property.Name] = text;

                if ( oldText == null || oldText != text )
                {
                    Settings.Ceip.MetricsUtilities.ReportFeatureUsage( string.Format(
                        "{0}.{1}={2}",
                        this.GetType().Name,
                        property.Name,
                        text ) );
                }
            }
        }
    }
}
