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

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// One build of one assembly: the properties of its project files and of the invocation, its services and
    /// tasks, run phase by phase. While it runs it is the <see cref="PostSharpEnvironment.CurrentProject"/>.
    /// The first phase hands the input assembly to the engine's code model, which reads it.
    /// </summary>
    public sealed partial class Project : IProject, IDisposable
    {
        /// <summary>
        /// Namespace of the XML elements of project files.
        /// </summary>
        public const string ConfigurationNamespace = "http://schemas.postsharp.org/1.0/configuration";

        private static readonly Regex propertyReference = new Regex( @"\{\$(?<name>[\w.]+)\}" );
        private static readonly MessageSource messageSource = new MessageSource( "PostSharp.Hosting", new HostingMessages() );

        private readonly ProjectInvocationParameters invocationParameters;
        private readonly Dictionary<Type, IService> services = new Dictionary<Type, IService>();
        private readonly List<Task> tasks = new List<Task>();
        private readonly StateStore stateStore = new StateStore();

        internal Project( ProjectInvocationParameters invocationParameters )
        {
            this.invocationParameters = invocationParameters;
            this.AddCompileTask();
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
        /// Reads the project files and merges the invocation's properties. Reports the files that cannot be read.
        /// </summary>
        internal bool Load()
        {
            bool success = true;

            foreach ( string file in this.invocationParameters.ProjectConfigurationFiles )
            {
                if ( string.Equals( file, "default", StringComparison.OrdinalIgnoreCase ) )
                    continue;

                // A project file may be followed by ';' and more text (the project name); the file is the first part.
                int semiColon = file.LastIndexOf( ';' );
                success &= this.LoadProjectFile( semiColon < 0 ? file : file.Substring( 0, semiColon ) );
            }

            this.Properties.Merge( this.invocationParameters.Properties );

            return success;
        }

        private bool LoadProjectFile( string path )
        {
            CoreTrace.ProjectLoader?.WriteLine( "Loading the project file {0}.", path );

            try
            {
                XmlDocument document = new XmlDocument();
                document.Load( path );

                XmlElement root = document.DocumentElement;
                if ( root == null || root.LocalName != "Project" || root.NamespaceURI != ConfigurationNamespace )
                {
                    messageSource.Write( MessageLocation.Explicit( path ), SeverityType.Error, "PSH003", path, ConfigurationNamespace );
                    return false;
                }

                foreach ( XmlElement element in root.ChildNodes.OfType<XmlElement>().Where( e => e.LocalName == "Property" && e.NamespaceURI == ConfigurationNamespace ) )
                {
                    string name = element.GetAttribute( "Name" );
                    if ( name.Length == 0 )
                    {
                        messageSource.Write( MessageLocation.Explicit( path ), SeverityType.Error, "PSH004", path );
                        return false;
                    }

                    this.Properties.SetValue( name, element.GetAttribute( "Value" ), MessageLocation.Explicit( path ) );
                }

                return true;
            }
            catch ( XmlException e )
            {
                messageSource.Write( MessageLocation.Explicit( path, e.LineNumber, e.LinePosition ), SeverityType.Error, "PSH005", path, e.Message );
                return false;
            }
            catch ( IOException e )
            {
                messageSource.Write( MessageLocation.Explicit( path ), SeverityType.Error, "PSH005", path, e.Message );
                return false;
            }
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

            foreach ( TaskPhase phase in new[] { TaskPhase.Load, TaskPhase.Analyze, TaskPhase.Transform, TaskPhase.Generate } )
            {
                if ( phase == TaskPhase.Load && !this.LoadModule( input ) )
                    return false;

                foreach ( Task task in this.tasks.Where( t => t.Phase == phase && !t.Disabled ) )
                {
                    if ( !task.Execute() )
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
            task.InitializeTask( this, phase );
            this.tasks.Add( task );
        }

        public void AddService<T>( T service ) where T : class, IService
        {
            this.services[typeof(T)] = service;
        }

        public T GetService<T>( bool throwIfMissing = true ) where T : class, IService
        {
            if ( this.services.TryGetValue( typeof(T), out IService service ) )
                return (T) service;

            if ( throwIfMissing )
                throw new InvalidOperationException( "The project has no service " + typeof(T).FullName + "." );

            return null;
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

        private sealed class HostingMessages : MessageDispenser
        {
            public HostingMessages() : base( "PSH" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 1:
                        return "The assembly {0} cannot be loaded: {1}";

                    case 2:
                        return "No input assembly: give it on the command line or set the property Input.";

                    case 3:
                        return "The file {0} is not a project file: its root must be the element Project of the namespace {1}.";

                    case 4:
                        return "A property of the project file {0} has no name.";

                    case 5:
                        return "Cannot read the project file {0}: {1}";

                    case 6:
                        return "The input assembly {0} does not exist.";

                    default:
                        return null;
                }
            }
        }
    }
}
