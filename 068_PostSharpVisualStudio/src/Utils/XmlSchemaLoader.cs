/*
 * Attaches the files shipped in an XmlSchemas folder beside the assembly to the schema list of an
 * open XML text view. The file list and a quoted, space-separated schema string are built lazily
 * once per process and shared by every instance. When schemas exist, each instance starts a
 * one-shot timer. On each tick it reads the view's Schemas property through reflection over the
 * view adapter's private members, appends the schemas if any file name is missing, and reschedules
 * itself to check again.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using Timer = System.Timers.Timer;


namespace PostSharp.VisualStudio.Utils
{
    /// <summary>
    /// Per-instance state is only the two view objects and the retry timer; the schema strings are
    /// static and shared.
    /// </summary>
    [Aggregatable]
    [Immutable]
    internal class XmlSchemaLoader
    {
        private static readonly Lazy<string> postSharpSchemas;
        private static readonly Lazy<string[]> xsdFiles;

        /// <summary>
        /// Stays null when no schemas were found, in which case no timer events ever run for this
        /// instance.
        /// </summary>
        [Reference] private readonly Timer retryTimer;

        [Reference] private readonly IVsTextView textViewAdapter;

        [Reference] private readonly ITextView wpfTextView;

        static XmlSchemaLoader()
        {
            // PublicationOnly lets concurrent first readers each run the factory but publishes
            // only one result. Because CreateSchemas reads xsdFiles.Value, the first schema access
            // also lists the folder.
            postSharpSchemas = new Lazy<string>(CreateSchemas, LazyThreadSafetyMode.PublicationOnly);
            xsdFiles = new Lazy<string[]>(GetXsdFiles, LazyThreadSafetyMode.PublicationOnly);
        }

        protected XmlSchemaLoader(IVsTextView textViewAdapter, ITextView wpfTextView)
        {
            this.textViewAdapter = textViewAdapter;
            this.wpfTextView = wpfTextView;

            // An empty string (folder with no files) and null (folder missing or unreadable) both
            // skip the timer.
            if (!string.IsNullOrEmpty(postSharpSchemas.Value))
            {
                retryTimer = new Timer(200);
                TraceUtility.TraceInformation("Scheduling XmlSchemaLoader.TryAddSchema after {0} ms.",
                    retryTimer.Interval);

                retryTimer.Elapsed += OnTimerElapsed;
                // AutoReset false makes the timer fire once per Start, so each tick decides
                // whether to schedule another.
                retryTimer.AutoReset = false;
                retryTimer.Enabled = true;
                retryTimer.Start();
            }
            else
            {
                TraceUtility.TraceInformation("Cannot add XSD schema, no XSD files found.");
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The handler runs on a timer thread, possibly after the view has closed; a closed
            // view ends the retries without touching the view.
            if (wpfTextView.IsClosed)
            {
                TraceUtility.TraceInformation("Cannot add XSD schema, view was closed.");
                return;
            }

            if (!this.ContainsAllSchemaFiles())
            {
                // The schemas are appended here, and the next tick verifies that the change took
                // effect.
                AddSchema();
                // The first tick comes after 200 ms and each later one after 1000 ms; the warning
                // branch runs only once the interval is at least 300000 ms.
                if (retryTimer.Interval < 300000) // 5 minutes
                {
                    TraceUtility.TraceInformation("Scheduling XSD schema re-check, retry interval is {0} ms.",
                        retryTimer.Interval);

                    retryTimer.Interval = 1000;
                    retryTimer.Start();
                }
                else
                {
                    TraceUtility.TraceWarning("Cannot make sure that XSD schema was added, retry count exceeded the limit.");
                }
            }
            else
            {
                TraceUtility.TraceInformation("XSD schema already added successfuly.");
            }
        }

        private bool ContainsAllSchemaFiles()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if (!GetSchemaProperty(out xmlDocumentProperties, out schemaPropertyInfo))
            {
                return false;
            }

            string schemaValue = schemaPropertyInfo.GetValue(xmlDocumentProperties) as string;
            // A missing or empty Schemas value counts as not containing the files.
            return  !string.IsNullOrEmpty(schemaValue) && ContainsAllSchemaFiles(schemaValue);
        }

        private void AddSchema()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if (!GetSchemaProperty(out xmlDocumentProperties, out schemaPropertyInfo))
            {
                return;
            }

            string schemaValue = schemaPropertyInfo.GetValue(xmlDocumentProperties) as string;

            // Existing entries are kept: a value X becomes X followed by a space and the quoted
            // paths, while null is replaced by the paths alone.
            if (schemaValue != null)
            {
                schemaValue = schemaValue + " " + postSharpSchemas.Value;
            }
            else
            {
                schemaValue = postSharpSchemas.Value;
            }

            schemaPropertyInfo.SetValue(xmlDocumentProperties, schemaValue);
        }

        /// <summary>
        /// Walks a reflection chain: the adapter's private _languageContextProvider field, then
        /// that object's public GetProperties called with the adapter, then the returned object's
        /// public Schemas property. If any link is missing or null, it logs a warning and returns
        /// false, and callers then ignore the out values.
        /// </summary>
        private bool GetSchemaProperty(out object xmlDocumentProperties, out PropertyInfo schemaPropertyInfo)
        {
            xmlDocumentProperties = null;
            schemaPropertyInfo = null;

            var languageContextProviderField = textViewAdapter.GetType().GetField("_languageContextProvider",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (languageContextProviderField == null)
            {
                TraceUtility.TraceWarning("Cannot get FieldInfo for _languageContextProvider in type {0}", 
                    this.textViewAdapter.GetType().FullName);
                return false;
            }

            object languageContextProvider = languageContextProviderField.GetValue(textViewAdapter);
            if (languageContextProvider == null)
            {
                TraceUtility.TraceWarning("_languageContextProvider value is null");
                return false;
            }

            var getPropertiesMethod = languageContextProvider.GetType()
                .GetMethod("GetProperties", BindingFlags.Instance | BindingFlags.Public);
            if (getPropertiesMethod == null)
            {
                TraceUtility.TraceWarning("Cannot get MethodInfo for GetProperties in type {0}",
                    languageContextProvider.GetType().FullName);
                return false;
            }

            xmlDocumentProperties = getPropertiesMethod
                .Invoke(languageContextProvider, new object[] { textViewAdapter });
            if (xmlDocumentProperties == null)
            {
                TraceUtility.TraceWarning("GetProperties returned null");
                return false;
            }

            schemaPropertyInfo = xmlDocumentProperties
                .GetType().GetProperty("Schemas", 
                BindingFlags.Instance | BindingFlags.Public);
            if (schemaPropertyInfo == null)
            {
                TraceUtility.TraceWarning("Cannot get PropertyInfo for Schemas in type {0}",
                    xmlDocumentProperties.GetType().FullName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matches by file name only, as a substring of the Schemas text. xsdFiles is non-null here
        /// because the timer exists only when the schema string was built from a file list.
        /// </summary>
        private static bool ContainsAllSchemaFiles(string schemasValue)
        {
            var fileNames = xsdFiles.Value
                .Select(file => Path.GetFileName(file))
                .Where(fileName => !string.IsNullOrEmpty(fileName));

            return fileNames.All(file => schemasValue.Contains(file));
        }

        /// <summary>
        /// Builds the quoted, space-separated list of full paths: files A.xsd and B.xsd give
        /// "dir\A.xsd" "dir\B.xsd". An empty folder yields an empty string, and a null file list
        /// yields null.
        /// </summary>
        private static string CreateSchemas()
        {
            if (xsdFiles.Value == null)
            {
                return null;
            }

            var sb = new StringBuilder(1024);
            foreach (string file in xsdFiles.Value)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }

                sb.Append("\"");
                sb.Append(file);
                sb.Append("\"");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The folder is located from the assembly that holds XmlSchemaLoaderFactory, and every
        /// file in it is returned without filtering by extension.
        /// </summary>
        private static string[] GetXsdFiles()
        {
            // IO and access errors are logged and mapped to null, the same result as a missing
            // folder; other exceptions propagate.
            try
            {
                string currentAssemblyDirectory = Path.GetDirectoryName(typeof (XmlSchemaLoaderFactory).Assembly.Location);
                if (string.IsNullOrEmpty(currentAssemblyDirectory))
                {
                    TraceUtility.TraceWarning("Cannot find XSD files: Location of current assembly is null or empty");
                    return null;
                }

                string xsdPath = Path.Combine(currentAssemblyDirectory, "XmlSchemas");
                if (!Directory.Exists(xsdPath))
                {
                    TraceUtility.TraceWarning("Cannot find XSD files: {0} directory doesn't exist.", xsdPath);
                    return null;
                }

                return Directory.GetFiles(xsdPath);
            }
            catch (IOException e)
            {
                TraceUtility.TraceError("Cannot find XSD files: {0}", e);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                TraceUtility.TraceError("Cannot find XSD files: {0}", e);
                return null;
            }
        }
    }
}
