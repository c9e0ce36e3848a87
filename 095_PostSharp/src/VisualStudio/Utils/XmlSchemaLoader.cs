/*
 * Adds the files from an "XmlSchemas" folder beside the assembly to the schema list of an XML
 * editor view, reaching that list by reflection. The file paths and their quoted, space-separated
 * list are computed once and shared by all loaders through static lazies. Each loader serves one
 * view and starts a one-shot timer. On each tick, if the view's Schemas string does not name every
 * file, the loader appends the list and re-arms the timer with a doubled interval. This repeats
 * until the check passes, the view closes, or the interval limit is reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using Timer = System.Timers.Timer;

namespace PostSharp.VisualStudio.Utils
{
    [Immutable]
    internal class XmlSchemaLoader
    {
        /// <summary>
        /// Quoted, space-separated full paths of the files; null when the folder can't be found,
        /// empty when it holds no files.
        /// </summary>
        private static readonly Lazy<string> postSharpSchemas;
        /// <summary>
        /// Full paths of every file in the XmlSchemas folder, or null.
        /// </summary>
        private static readonly Lazy<string[]> xsdFiles;

        /// <summary>
        /// Null when there are no schemas, since the constructor then never creates it.
        /// </summary>
        [Reference]
        private readonly Timer retryTimer;

        [Reference]
        private readonly IVsTextView textViewAdapter;

        [Reference]
        private readonly ITextView wpfTextView;

        static XmlSchemaLoader()
        {
            // PublicationOnly lets racing first reads each run the factory while only one result
            // is kept; CreateSchemas itself reads xsdFiles, so the second lazy feeds the first.
            postSharpSchemas = new Lazy<string>( CreateSchemas, LazyThreadSafetyMode.PublicationOnly );
            xsdFiles = new Lazy<string[]>( GetXsdFiles, LazyThreadSafetyMode.PublicationOnly );
        }

        internal XmlSchemaLoader( IVsTextView textViewAdapter, ITextView wpfTextView )
        {
            this.textViewAdapter = textViewAdapter;
            this.wpfTextView = wpfTextView;

            // Reading Value here runs both factories for the first loader; with nothing to add, no
            // timer starts and the loader stays idle.
            if ( !string.IsNullOrEmpty( postSharpSchemas.Value ) )
            {
                this.retryTimer = new Timer( 200 );
                TraceUtility.TraceInformation( "Scheduling XmlSchemaLoader.TryAddSchema after {0} ms.", this.retryTimer.Interval );
                this.retryTimer.Elapsed += this.OnTimerElapsed;
                // AutoReset false makes each Elapsed fire once; OnTimerElapsed restarts the timer
                // itself when another check is needed.
                this.retryTimer.AutoReset = false;
                this.retryTimer.Enabled = true;
                this.retryTimer.Start();
            }
            else
            {
                TraceUtility.TraceInformation( "Cannot add XSD schema, no XSD files found." );
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread, as System.Timers.Timer does without a
        /// SynchronizingObject.
        /// </summary>
        private void OnTimerElapsed( object sender, ElapsedEventArgs e )
        {
            // Returning without Start leaves the timer stopped for good.
            if ( this.wpfTextView.IsClosed )
            {
                TraceUtility.TraceInformation( "Cannot add XSD schema, view was closed." );
                return;
            }

            // Appending happens only when the check fails, so a tick that finds every file changes
            // nothing.
            if ( !this.ContainsAllSchemaFiles() )
            {
                this.AddSchema();

                // Intervals run 200, 1000, 2000, … 256000, 512000 ms; after the 512000 ms tick the
                // limit is passed and checks stop, so AddSchema runs at most 11 times.
                if ( this.retryTimer.Interval < 5 * 60 * 1000 )
                {
                    TraceUtility.TraceInformation( "Scheduling XSD schema re-check, retry interval is {0} ms.", this.retryTimer.Interval );
                    this.retryTimer.Interval = Math.Max( 1000, this.retryTimer.Interval * 2 );
                    this.retryTimer.Start();
                }
                else
                {
                    TraceUtility.TraceWarning( "Cannot make sure that XSD schema was added, retry count exceeded the limit." );
                }
            }
            else
            {
                TraceUtility.TraceInformation( "XSD schema already added successfuly." );
            }
        }

        /// <summary>
        /// True only if the reflection chain succeeds and the Schemas string is non-empty and names
        /// every file.
        /// </summary>
        private bool ContainsAllSchemaFiles()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if ( !this.GetSchemaProperty( out xmlDocumentProperties, out schemaPropertyInfo ) )
            {
                return false;
            }

            var schemaValue = schemaPropertyInfo.GetValue( xmlDocumentProperties ) as string;
            return !string.IsNullOrEmpty( schemaValue ) && ContainsAllSchemaFiles( schemaValue );
        }

        private void AddSchema()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if ( !this.GetSchemaProperty( out xmlDocumentProperties, out schemaPropertyInfo ) )
            {
                return;
            }

            string value = schemaPropertyInfo.GetValue( xmlDocumentProperties ) as string;

            // An existing list is kept, and ours is appended after a space; a null list is simply
            // replaced by ours.
            if ( value != null )
            {
                value = value + " " + postSharpSchemas.Value;
            }
            else
            {
                value = postSharpSchemas.Value;
            }

            schemaPropertyInfo.SetValue( xmlDocumentProperties, value );
        }

        /// <summary>
        /// Walks three reflection steps: the private _languageContextProvider field of the
        /// adapter's runtime type, its public GetProperties method called with the adapter, and the
        /// Schemas property of the result. It returns false with a warning at the first step that
        /// finds nothing, keeping any value already obtained.
        /// </summary>
        private bool GetSchemaProperty( out object xmlDocumentProperties, out PropertyInfo schemaPropertyInfo )
        {
            xmlDocumentProperties = null;
            schemaPropertyInfo = null;

            // GetField with NonPublic only sees private fields declared on that exact runtime
            // type, not those of its base classes.
            FieldInfo languageContextProviderFieldInfo =
                this.textViewAdapter.GetType()
                    .GetField( "_languageContextProvider", BindingFlags.NonPublic | BindingFlags.Instance );

            if ( languageContextProviderFieldInfo == null )
            {
                TraceUtility.TraceWarning(
                    "Cannot get FieldInfo for _languageContextProvider in type {0}",
                    this.textViewAdapter.GetType().FullName );

                return false;
            }

            object languageContextProvider = languageContextProviderFieldInfo.GetValue( this.textViewAdapter );

            if ( languageContextProvider == null )
            {
                TraceUtility.TraceWarning( "_languageContextProvider value is null" );
                return false;
            }

            MethodInfo getXmlDocumentPropertiesMethodInfo = languageContextProvider.GetType().GetMethod( "GetProperties", BindingFlags.Public | BindingFlags.Instance );

            if ( getXmlDocumentPropertiesMethodInfo == null )
            {
                TraceUtility.TraceWarning(
                    "Cannot get MethodInfo for GetProperties in type {0}",
                    languageContextProvider.GetType().FullName );

                return false;
            }

            xmlDocumentProperties = getXmlDocumentPropertiesMethodInfo.Invoke( languageContextProvider, new object[] { this.textViewAdapter } );

            if ( xmlDocumentProperties == null )
            {
                TraceUtility.TraceWarning( "GetProperties returned null" );
                return false;
            }

            schemaPropertyInfo = xmlDocumentProperties.GetType().GetProperty( "Schemas", BindingFlags.Public | BindingFlags.Instance );

            if ( schemaPropertyInfo == null )
            {
                TraceUtility.TraceWarning(
                    "Cannot get PropertyInfo for Schemas in type {0}",
                    xmlDocumentProperties.GetType().FullName );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares file names, not full paths, by substring search in the Schemas text, skipping
        /// empty names. xsdFiles is non-null here because a timer only exists when the list was
        /// built from files.
        /// </summary>
        private static bool ContainsAllSchemaFiles( string schemasValue )
        {
            var ret = xsdFiles.Value.Select(
                delegate( string file ) { return Path.GetFileName( file ); } )
                .Where( delegate( string fileName ) { return !string.IsNullOrEmpty( fileName ); } )
                .All( delegate( string file ) { return schemasValue.Contains( file ); } );

            return ret;
        }

        /// <summary>
        /// Example: files C:\d\a.xsd and C:\d\b.xsd give "C:\d\a.xsd" "C:\d\b.xsd"; the quotes keep
        /// a path with spaces as one entry. An empty folder gives an empty string.
        /// </summary>
        private static string CreateSchemas()
        {
            if ( xsdFiles.Value == null )
            {
                return null;
            }

            StringBuilder sb = new StringBuilder( 1024 );

            foreach ( string file in xsdFiles.Value )
            {
                if ( sb.Length > 0 )
                {
                    sb.Append( " " );
                }

                sb.Append( "\"" );
                sb.Append( file );
                sb.Append( "\"" );
            }

            return sb.ToString();
        }

        private static string[] GetXsdFiles()
        {
            string
                assemblyLocation;

            // Only IO and access errors become null; any other exception propagates, and under
            // PublicationOnly the lazy does not cache it, so the next read runs the factory again.
            try
            {
                assemblyLocation = Path.GetDirectoryName( typeof( XmlSchemaLoaderFactory ).Assembly.Location );

                if ( string.IsNullOrEmpty( assemblyLocation ) )
                {
                    TraceUtility.TraceWarning( "Cannot find XSD files: Location of current assembly is null or empty" );
                    return null;
                }

                string extensionsXsdDirectory = Path.Combine( assemblyLocation, "XmlSchemas" );

                if ( !Directory.Exists( extensionsXsdDirectory ) )
                {
                    TraceUtility.TraceWarning( "Cannot find XSD files: {0} directory doesn't exist.", extensionsXsdDirectory );
                    return null;
                }

                // Every file is taken, whatever its extension.
                var files = Directory.GetFiles( extensionsXsdDirectory );
                return files;
            }
            catch ( IOException e )
            {
                TraceUtility.TraceError( "Cannot find XSD files: {0}", e );
                return null;
            }
            catch ( UnauthorizedAccessException e )
            {
                TraceUtility.TraceError( "Cannot find XSD files: {0}", e );
                return null;
            }
        }
    }
}
