using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Patterns.Diagnostics.Transactions;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Provides methods to configure or reconfigure a <see cref="LoggingBackend"/> instance with configuration
    /// stored in XML.
    /// </summary>
    public static class LoggingConfigurationManager
    {
        private static readonly LogSource logSource = LogSource.Get(typeof(LoggingConfigurationManager), "Meta");
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly ConcurrentDictionary<LoggingBackend, Watcher> watchers = new ConcurrentDictionary<LoggingBackend, Watcher>();

        /// <summary>
        /// Configures a <see cref="LoggingBackend"/> instance from an XML file that must include a 
        /// <c>&lt;logging&gt;</c> element. The file will be watched at a configurable interval.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="backend"/> is <c>null</c>.</exception>
        public static async Task<IDisposable> ConfigureFromXmlWithAutoReloadAsync([Required] this LoggingBackend backend, Uri uri, TimeSpan autoReloadPeriod, CancellationToken cancellationToken = default(CancellationToken))
        {
            await StopAutoReloadConfigurationAsync(backend);

            string content = await ConfigureFromXmlIfDifferentAsync(backend, uri, null, true, cancellationToken);

            if (autoReloadPeriod > TimeSpan.Zero && autoReloadPeriod < TimeSpan.MaxValue)
            {
                Watcher watcher = new Watcher(backend, uri, autoReloadPeriod, content);
                watchers.TryAdd(backend, watcher);

                return watcher;
            }
            else
            {
                return null;
            }
        }

        public static async Task StopAutoReloadConfigurationAsync([Required] this LoggingBackend backend)
        {
            if (watchers.TryGetValue(backend, out var watcher))
            {
                var currentTask = watcher.CurrentTask;
                watcher.Dispose();

                if (currentTask != null)
                {
                    try
                    {
                        await currentTask;
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal static bool HasAutoReload(this LoggingBackend backend)
        {
            return watchers.ContainsKey(backend);
        }

        private class Watcher : IDisposable
        {
            private readonly LoggingBackend backend;
            private readonly Uri uri;
            private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            private string oldContent;
            private Timer timer;

            public Task CurrentTask { get; private set; }

            public Watcher(LoggingBackend backend, Uri uri, TimeSpan refresh, string oldContent)
            {
                this.backend = backend;
                this.uri = uri;
                this.oldContent = oldContent;

                this.timer = new Timer(this.OnTick, null, refresh, refresh);
            }

            private async void OnTick(object state)
            {
                if (this.cancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                if (this.CurrentTask != null)
                {
                    return;
                }

                try
                {
                    var task = LoggingConfigurationManager.ConfigureFromXmlIfDifferentAsync(this.backend, this.uri,
                        this.oldContent,
                        true, this.cancellationTokenSource.Token);
                    this.CurrentTask = task;
                    this.oldContent = await task;
                }
                catch
                {
                    // We swallow the exception here because we don't want to crash the process or leave an unobserved task.
                }
                finally
                {
                    this.CurrentTask = null;
                }
            }

            public void Dispose()
            {
                if (this.timer != null)
                {
                    this.cancellationTokenSource.Cancel();

                    LoggingConfigurationManager.watchers.TryRemove(this.backend, out _);

                    this.timer.Dispose();
                    this.timer = null;
                }
            }
        }

        /// <summary>
        /// Loads the logging configuration of a <see cref="LoggingBackend"/> from an XML stored
        /// at a given <see cref="Uri"/>.  
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="backend"/> is <c>null</c>.</exception>
        public static async Task ConfigureFromXmlAsync([Required] this LoggingBackend backend, Uri uri, CancellationToken cancellationToken = default(CancellationToken))
        {
            await StopAutoReloadConfigurationAsync(backend);

            await ConfigureFromXmlIfDifferentAsync(backend, uri, null, false, cancellationToken);
        }

        private static async Task<string> ConfigureFromXmlIfDifferentAsync([Required] this LoggingBackend backend, Uri uri, string oldContent, bool swallowException, CancellationToken cancellationToken)
        {
            using (LogActivity<FormattedMessage<LoggingBackend, Uri>> activity = logSource.Debug.OpenActivity(FormattedMessageBuilder.Formatted("Configuring {backend} from {uri}", backend, uri)))
            {
                try
                {
                    string newContent = await httpClient.GetStringAsync(uri);

                    cancellationToken.ThrowIfCancellationRequested();

                    if (oldContent == null || oldContent != newContent)
                    {
                        XDocument xml = XDocument.Parse(newContent);
                        backend.ConfigureFromXmlImpl(xml.Root, !swallowException);

                        activity.SetSuccess();
                        return newContent;
                    }
                    else
                    {
                        activity.SetOutcome(LogLevel.Debug, FormattedMessageBuilder.Formatted("No change."));
                        return newContent;
                    }
                }
                catch (Exception exception)
                {
                    activity.SetException(exception);
                    if (swallowException)
                    {
                        return null;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        private static void ConfigureFromXmlImpl([Required] this LoggingBackend backend, [Required] XElement xml, bool throwing = false)
        {
            if (xml.Name != "logging")
            {
                throw new ArgumentOutOfRangeException(nameof(xml), "An element of name 'logging' is expected.");
            }

            XElement verbosityXml = xml.Element("verbosity");
            if (verbosityXml != null)
            {
                using (LogActivity<FormattedMessage> activity = logSource.Default.OpenActivity(FormattedMessageBuilder.Formatted("Configuring the default verbosity")))
                {
                    try
                    {
                        backend.DefaultVerbosity.Reset();
                        backend.DefaultVerbosity.FromXml(verbosityXml);
                        activity.SetSuccess();
                    }
                    catch (Exception e)
                    {
                        activity.SetException(e);
                        if (throwing)
                        {
                            throw;
                        }
                    }
                }
            }

            XElement transactionsXml = xml.Element("transactions");
            if (transactionsXml != null)
            {
                backend.TransactionPolicySelector = new TransactionPolicySelector(backend, transactionsXml, throwing);
            }
            else
            {
                backend.TransactionPolicySelector = null;
            }
        }

        /// <summary>
        /// Applies configuration instructions of PostSharp Logging to a <see cref="LoggingBackend"/> instance. 
        /// </summary>
        /// <param name="backend">A <see cref="LoggingBackend"/> instance.</param>
        /// <param name="xml">XML configration instructions.</param>
        /// <param name="throwing">Specifies how errors in the configuration should be reported. If <c>true</c>,
        /// errors are thrown as exceptions. If <c>false</c> (the default), errors are swallowed and reported
        /// through the logging system.</param>
        /// <exception cref="ArgumentNullException"><paramref name="backend"/> is <c>null</c> or <paramref name="xml"/> is <c>null</c>.</exception>
        public static void ConfigureFromXml([Required] this LoggingBackend backend, [Required] XDocument xml, bool throwing = false)
        {
            backend.ConfigureFromXml(xml.Root, throwing);
        }

        /// <summary>
        /// Applies configuration instructions of PostSharp Logging to a <see cref="LoggingBackend"/> instance. 
        /// </summary>
        /// <param name="backend">A <see cref="LoggingBackend"/> instance.</param>
        /// <param name="xml">XML configration instructions.</param>
        /// <param name="throwing">Specifies how errors in the configuration should be reported. If <c>true</c>,
        /// errors are thrown as exceptions. If <c>false</c> (the default), errors are swallowed and reported
        /// through the logging system.</param>
        /// <exception cref="ArgumentNullException"><paramref name="backend"/> is <c>null</c> or <paramref name="xml"/> is <c>null</c>.</exception>
        public static void ConfigureFromXml([Required] this LoggingBackend backend, [Required] XElement xml, bool throwing = false)
        {
            StopAutoReloadConfigurationAsync(backend).Wait();

            backend.ConfigureFromXmlImpl(xml, throwing);
        }

        /// <summary>
        /// Resets configuration of a given <see cref="LoggingBackend"/> instance
        /// to its initial state.
        /// </summary>
        /// <param name="backend">A <see cref="LoggingBackend"/> instance.</param>
        public static void ResetConfiguration([Required] this LoggingBackend backend)
        {
            StopAutoReloadConfigurationAsync(backend).Wait();

            backend.TransactionPolicySelector = null;
            backend.DefaultVerbosity.Reset();
        }
    }
}
