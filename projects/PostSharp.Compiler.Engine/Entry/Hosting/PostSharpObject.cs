using System;
using PostSharp.Extensibility;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.User;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Entry into the engine: a host creates one (<see cref="CreateInstance"/>) with its settings and hands it the
    /// projects to build (<see cref="InvokeProject"/>); the messages of the builds go to the settings' messenger.
    /// </summary>
    public sealed class PostSharpObject : MarshalByRefObject, IDisposable
    {
        [ThreadStatic]
        private static PostSharpObject current;

        private readonly PostSharpObjectSettings settings;
        private readonly MetricCollection metrics = new MetricCollection();
        private bool disposed;

        private PostSharpObject( PostSharpObjectSettings settings )
        {
            this.settings = settings;
        }

        /// <summary>
        /// Creates the engine's entry object of the current thread.
        /// </summary>
        public static PostSharpObject CreateInstance( PostSharpObjectSettings settings )
        {
            if ( settings == null )
                throw new ArgumentNullException( nameof(settings) );

            HostingTrace.PostSharpObject?.WriteLine( "Creating the PostSharpObject." );

            settings.Messenger.DisabledMessages = settings.DisabledMessages;
            settings.Messenger.EscalatedMessages = settings.EscalatedMessages;

            current = new PostSharpObject( settings );
            return current;
        }

        /// <summary>
        /// Gets the entry object of the current thread, or <c>null</c>.
        /// </summary>
        public static PostSharpObject GetInstance() => current;

        /// <summary>
        /// Gets the project being built, or <c>null</c> between builds.
        /// </summary>
        public Project CurrentProject { get; private set; }

        /// <summary>
        /// Builds a project. The outcome is in the messages: a failed build has written at least one error. With
        /// <see cref="PostSharpObjectSettings.ReportExceptions"/>, an exception of the build is written as an error and
        /// ends the build with a <see cref="MessageException"/>.
        /// </summary>
        public void InvokeProject( ProjectInvocation projectInvocation )
        {
            if ( projectInvocation == null )
                throw new ArgumentNullException( nameof(projectInvocation) );

            if ( this.disposed )
                throw new ObjectDisposedException( nameof(PostSharpObject) );

            IMessageSink previousSink = MessageSource.MessageSink;
            MessageSource.MessageSink = this.settings.Messenger;

            Project project = new Project( projectInvocation );
            this.CurrentProject = project;
            PostSharpEnvironment.CurrentProject = project;

            IDisposable measure = EarlyBenchmark.PostSharpObject?.Measure( "InvokeProject" );

            try
            {
                bool success = project.Execute();
                HostingTrace.PostSharpObject?.WriteLine( "The project {0}.", success ? "succeeded" : "failed" );
            }
            catch ( Exception e ) when ( this.settings.ReportExceptions && !( e is MessageException ) )
            {
                // The exception becomes an error of the build, which ends it.
                Message message = new Message( MessageLocation.Unknown, SeverityType.Error, "UnhandledException",
                                               string.Format( "Unhandled exception ({0}): {1}", ApplicationInfo.HostVersion, e.Message ), null,
                                               "PostSharp.Compiler.Engine", e );
                this.settings.Messenger.Write( message );
                throw new MessageException( message );
            }
            finally
            {
                if ( this.settings.CollectMetrics )
                    this.metrics.Add( new MetricString( "Project.Input", project.InputPath ?? "" ) );

                PostSharpEnvironment.CurrentProject = null;
                this.CurrentProject = null;
                project.Dispose();
                MessageSource.MessageSink = previousSink;

                // Measured after the project is gone, so that the measure has no project as context.
                measure?.Dispose();
            }
        }

        /// <summary>
        /// Gets the usage metrics collected by the builds (when <see cref="PostSharpObjectSettings.CollectMetrics"/>).
        /// </summary>
        public MetricCollection GetMetrics() => this.metrics;

        public void Dispose()
        {
            this.disposed = true;

            if ( current == this )
                current = null;
        }
    }
}
