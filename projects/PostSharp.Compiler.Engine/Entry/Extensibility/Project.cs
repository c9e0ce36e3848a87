using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using PostSharp.Extensibility;
using PostSharp.Hosting;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// One build of one assembly: the properties of its project files and of the invocation, its services and
    /// tasks, run phase by phase. While it runs it is the <see cref="PostSharpEnvironment.CurrentProject"/>.
    /// The first phase hands the input assembly to the engine's code model, which reads it.
    /// </summary>
    /// <summary>
    /// One build of one assembly, configured as 100's configuration layer describes it: the engine's application
    /// configuration, the default project (<see cref="DefaultProjectData"/>) and the project files of the invocation
    /// layered over it (read by <see cref="XmlConfigurationManager"/>), the plug-ins they use, that the invocation adds (<c>/A:</c>) or
    /// that <see cref="AutoDetectTask"/> finds. It holds their properties, services and tasks, and runs the tasks phase
    /// by phase, each after the task types it depends on. While it runs it is the
    /// <see cref="PostSharpEnvironment.CurrentProject"/>. The first phase hands the input assembly to the engine's code
    /// model, which reads it.
    /// </summary>
    public sealed partial class Project : IProject, IExpressionEvaluator, IDisposable
    {
        /// <summary>
        /// Namespace of the XML elements of project files.
        /// </summary>
        public const string ConfigurationNamespace = XmlConfigurationManager.ConfigurationNamespace;

        private static readonly Regex propertyReference = new Regex( @"\{\$(?<name>[\w.]+)\}" );
        private static readonly MessageSource messageSource = ConfigurationMessageSource.Instance;

        private readonly ProjectInvocationParameters invocationParameters;
        private readonly Dictionary<Type, IService> services = new Dictionary<Type, IService>();
        private readonly List<Task> tasks = new List<Task>();
        private readonly StateStore stateStore = new StateStore();

        internal Project( ProjectInvocationParameters invocationParameters )
        {
            this.invocationParameters = invocationParameters;
        }

        /// <summary>
        /// Gets the properties of the project (project files first, then the invocation's, which win).
        /// </summary>
        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <summary>
        /// Gets the add-ins that the invocation asks for (<c>/A:</c>).
        /// </summary>
        public IEnumerable<string> AddIns => this.invocationParameters.AddIns;

        public IStateStore StateStore => this.stateStore;

        /// <summary>
        /// Gets the assembly being built, loaded for reflection; <c>null</c> until the code model has read it.
        /// </summary>
        public Assembly TargetAssembly => null;

        /// <summary>
        /// Gets the module being built: the input assembly's manifest module, which the loading step reads into the
        /// code model; <c>null</c> before.
        /// </summary>
        public ModuleDeclaration Module { get; private set; }

        /// <summary>
        /// Gets the domain of the code model into which the loading step reads the input assembly and the assemblies
        /// it references; <c>null</c> before.
        /// </summary>
        public Domain Domain { get; private set; }

        /// <summary>
        /// Reads the configurations (the engine's, the default project, the project files, the plug-ins they use and the invocation's add-ins) and merges the invocation's properties. Reports
        /// what cannot be read or found.
        /// </summary>
        internal bool Load()
        {
            List<ProjectConfiguration> projects = new List<ProjectConfiguration>();
            bool success = true;

            foreach ( string file in this.invocationParameters.ProjectConfigurationFiles )
            {
                if ( string.Equals( file, "default", StringComparison.OrdinalIgnoreCase ) )
                {
                    projects.Add( DefaultProjectData.GetDefaultProjectConfiguration() );
                    continue;
                }

                // A project file may be followed by ';' and more text (the project name); the file is the first part.
                int semiColon = file.LastIndexOf( ';' );
                ProjectConfiguration project = XmlConfigurationManager.Deserialize<ProjectConfiguration>( semiColon < 0 ? file : file.Substring( 0, semiColon ) );
                if ( project == null )
                    success = false;
                else
                    projects.Add( project );
            }

            if ( !success )
                return false;

            // The project files are layered over the default project (the build client's file, which overrides it,
            // gives properties only).
            if ( !projects.Contains( DefaultProjectData.GetDefaultProjectConfiguration() ) )
                projects.Insert( 0, DefaultProjectData.GetDefaultProjectConfiguration() );

            this.AddConfiguration( EngineTaskTypes.GetApplicationConfiguration() );

            foreach ( ProjectConfiguration project in projects )
                this.AddConfiguration( project );

            this.Properties.Merge( this.invocationParameters.Properties );
            this.propertiesMerged = true;

            foreach ( string addIn in this.AddIns ?? Enumerable.Empty<string>() )
                success &= this.LoadPlugIn( addIn, MessageLocation.Unknown );

            foreach ( BaseConfiguration configuration in this.configurations.ToList() )
                success &= this.AddUsedPlugIns( configuration );

            return success;
        }

        /// <summary>
        /// Runs the phases in order; <c>false</c> when the build stopped on an error.
        /// </summary>
        internal bool Execute()
        {
            string input = this.Evaluate( "{$Input}" );

            if ( string.IsNullOrEmpty( input ) )
            {
                messageSource.Write( MessageLocation.Unknown, SeverityType.Error, "PSH002" );
                return false;
            }

            if ( !File.Exists( input ) )
            {
                messageSource.Write( MessageLocation.Explicit( input ), SeverityType.Error, "PSH006", input );
                return false;
            }

            if ( !this.LoadModule( input ) )
                return false;

            // The tasks of the configurations are created once the module is read, then prepared.
            foreach ( BaseConfiguration configuration in this.configurations.ToList() )
            {
                if ( !this.AddConfiguredTasks( configuration ) )
                    return false;
            }

            foreach ( Task task in this.tasks.ToList() )
                task.InitializeTask( this );

            this.moduleLoaded = true;

            foreach ( TaskPhase phase in new[] { TaskPhase.Load, TaskPhase.Analyze, TaskPhase.Transform, TaskPhase.CustomTransform, TaskPhase.Generate } )
            {
                // A task may add others (AutoDetect, by the plug-ins it loads): the order is computed again after each.
                Task next;
                while ( ( next = this.GetOrderedTasks().FirstOrDefault( t => t.HasPhase && t.Phase == phase && !t.Executed ) ) != null )
                {
                    next.Executed = true;

                    if ( next.Disabled )
                        continue;

                    CoreTrace.ProjectLoader?.WriteLine( "Executing the task {0}.", next.TaskTypeName );

                    // A task that wrote an error stops the build, even when it goes on (the type initialization).
                    if ( !next.Execute() || Messenger.Current?.ErrorCount > 0 )
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The loading step: the input assembly goes to the engine's code model, which reads it into a module of the
        /// project's domain.
        /// </summary>
        private bool LoadModule( string input )
        {
            CoreTrace.ProjectLoader?.WriteLine( "Loading the assembly {0}.", input );

            this.Domain = new Domain();

            // The project's references (the build client's ProjectReference items, the files of the property
            // ResolvedReferences that the 4.3 client passes) are found in their directories.
            this.Domain.AssemblyLocator.AddDirectories( this.configurations.SelectMany( c => c.Items )
                                                            .Where( i => i.Name == "ProjectReference" && File.Exists( i.Value ) )
                                                            .Select( i => Path.GetDirectoryName( Path.GetFullPath( i.Value ) ) ) );
            this.Domain.AssemblyLocator.AddDirectories( this.GetPathList( "ResolvedReferences" ).Where( File.Exists )
                                                            .Select( f => Path.GetDirectoryName( Path.GetFullPath( f ) ) ) );
            try
            {
                this.Module = this.Domain.LoadAssembly( input ).ManifestModule;
            }
            catch ( AssemblyLoadException e )
            {
                messageSource.Write( MessageLocation.Explicit( input ), SeverityType.Error, "PSH001", input, e.Message );
                return false;
            }
            catch ( BadImageFormatException e )
            {
                messageSource.Write( MessageLocation.Explicit( input ), SeverityType.Error, "PSH001", input, e.Message );
                return false;
            }

            // The symbols of the module (its portable PDB), which the method bodies are read with and the compile task
            // writes again.
            this.Module.DebugReader = PostSharp.Platform.PortablePdb.PortablePdbSymbols.GetDebugReader( this.Module );

            this.OnModuleLoaded();

            return true;
        }

        /// <summary>
        /// Evaluates an expression: each <c>{$Name}</c> is replaced by the value of the property (expressions in
        /// property values are evaluated in turn; an unknown property is empty).
        /// </summary>
        public string Evaluate( string expression )
        {
            return this.Evaluate( expression, 0 );
        }

        private string Evaluate( string expression, int depth )
        {
            if ( expression == null )
                return null;

            if ( depth > 32 )
                throw new InvalidOperationException( "Recursive property reference in the expression " + expression + "." );

            return propertyReference.Replace( expression, m => this.Evaluate( this.Properties[m.Groups["name"].Value] ?? "", depth + 1 ) );
        }

        public string EvaluateExpression( string expression )
        {
            return this.Evaluate( expression );
        }

        /// <summary>
        /// Adds a task to the project, to run in its phase.
        /// </summary>
        public void AddTask( Task task, TaskPhase phase )
        {
            task.Phase = phase;
            task.HasPhase = true;
            this.AddTaskInstance( task );
        }

        public void AddService<T>( T service ) where T : class, IService
        {
            this.services[typeof(T)] = service;
        }

        public T GetService<T>( bool throwIfMissing = true ) where T : class, IService
        {
            // A task of a plug-in's task type serves the service interfaces it implements.
            if ( this.services.TryGetValue( typeof(T), out IService service ) || this.AutoIncludeService( typeof(T), out service ) ||
                 ( service = this.tasks.OfType<T>().FirstOrDefault() ) != null )
                return (T) service;

            if ( throwIfMissing )
                throw new InvalidOperationException( "The project has no service " + typeof(T).FullName + "." );

            return null;
        }

        /// <summary>
        /// Every service and task of the project that implements <typeparamref name="T"/>.
        /// </summary>
        public IEnumerable<T> GetServices<T>() where T : class, IService
        {
            return this.services.Values.Cast<object>().Concat( this.tasks )
                       .Concat( this.tasks.OfType<IServiceProvider<T>>().SelectMany( provider => provider.GetServices() ) )
                       .OfType<T>().Distinct();
        }

        public T GetServiceChecked<T>() where T : class, IService
        {
            return this.GetService<T>( false );
        }

        public Assembly GetTargetAssembly( bool throwIfMissing )
        {
            if ( throwIfMissing )
                throw new InvalidOperationException( "The target assembly is not loaded." );

            return null;
        }

        public void Dispose()
        {
            foreach ( IDisposable disposable in this.tasks.OfType<IDisposable>().Concat( this.services.Values.OfType<IDisposable>() ) )
                disposable.Dispose();

            this.tasks.Clear();
            this.services.Clear();
            this.Domain?.Dispose();
        }
    }
}
