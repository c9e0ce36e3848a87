using System;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Hosting
{
    /// <summary>
    /// The engine's entry: one per application domain, it runs projects (<see cref="InvokeProject"/>) with the
    /// messenger, licences and metrics of its settings.
    /// </summary>
    public sealed class PostSharpObject : MarshalByRefObject, IDisposable
    {
        private static PostSharpObject instance;

        private readonly PostSharpObjectSettings settings;
        private bool disposed;

        private PostSharpObject( PostSharpObjectSettings settings )
        {
            this.settings = settings;
        }

        /// <summary>
        /// Creates the engine object of this application domain and routes every message to the settings' messenger.
        /// </summary>
        public static PostSharpObject CreateInstance( PostSharpObjectSettings settings )
        {
            if ( settings == null )
                throw new ArgumentNullException( nameof(settings) );

            if ( instance != null )
                throw new InvalidOperationException( "An engine object already exists in this application domain." );

            if ( settings.SharedLicenseManager == null )
                throw new InvalidOperationException( "The engine object needs the licence manager of the host." );

            Messenger messenger = settings.Messenger;
            messenger.DisabledMessages = settings.DisabledMessages;
            messenger.EscalatedMessages = settings.EscalatedMessages;
            Messenger.Current = messenger;
            MessageSource.MessageSink = messenger;

            if ( settings.CollectMetrics )
            {
                Metrics.ClearAll();
                Metrics.CompilerUsage.Initialize();
            }

            HostingTrace.PostSharpObject?.WriteLine( "Engine object created." );

            return instance = new PostSharpObject( settings );
        }

        /// <summary>
        /// Gets the engine object of this application domain, or <c>null</c>.
        /// </summary>
        public static PostSharpObject GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Gets the project being built, or <c>null</c> between builds.
        /// </summary>
        public Project CurrentProject { get; private set; }

        /// <summary>
        /// Builds a project: reads its project files and properties, then runs its phases. Errors are reported through
        /// the messenger.
        /// </summary>
        public void InvokeProject( ProjectInvocation invocation )
        {
            if ( this.disposed )
                throw new ObjectDisposedException( nameof(PostSharpObject) );

            HostingTrace.PostSharpObject?.WriteLine( "Invoking the project {0}.", string.Join( ";", invocation.InvocationParameters.ProjectConfigurationFiles ) );

            using ( EarlyBenchmark.PostSharpObject?.Measure( "InvokeProject" ) )
            using ( Project project = new Project( invocation.InvocationParameters ) )
            {
                this.CurrentProject = project;
                PostSharpEnvironment.CurrentProject = project;

                try
                {
                    if ( project.Load() )
                        project.Execute();
                }
                catch ( Exception e ) when ( this.settings.ReportExceptions && !( e is MessageException ) )
                {
                    ExceptionPackagerHelper.ReportException( e );
                    throw;
                }
                finally
                {
                    PostSharpEnvironment.CurrentProject = null;
                    this.CurrentProject = null;
                }
            }
        }

        /// <summary>
        /// Gets the usage metrics collected by the builds (when the settings asked for them).
        /// </summary>
        public MetricCollection GetMetrics()
        {
            return Metrics.CompilerUsage.Items;
        }

        public void Dispose()
        {
            if ( this.disposed )
                return;

            this.disposed = true;

            if ( instance == this )
                instance = null;

            if ( MessageSource.MessageSink == this.settings.Messenger )
                MessageSource.MessageSink = null;

            HostingTrace.PostSharpObject?.WriteLine( "Engine object disposed." );
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
