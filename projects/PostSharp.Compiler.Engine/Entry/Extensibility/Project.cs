using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Hosting;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// A build of one assembly: the properties given by the host and by the project files, the tasks that work on
    /// the assembly, in their phases, and the services they offer one another. <see cref="PostSharpObject"/> creates
    /// the project of each <see cref="ProjectInvocation"/>; the project reads its files, finds its input and hands it
    /// to the loading step (<see cref="LoadModule"/>), then runs its tasks.
    /// </summary>
    public sealed partial class Project : MarshalByRefObject, IProject, IDisposable
    {
        /// <summary>
        /// Namespace of the elements of project files.
        /// </summary>
        public const string ConfigurationNamespace = "http://schemas.postsharp.org/1.0/configuration";

        private const string defaultProjectName = "default";

        private readonly ProjectInvocation invocation;
        private readonly List<Task> tasks = new List<Task>();
        private readonly Set<string> loadedProjectFiles = new Set<string>( StringComparer.OrdinalIgnoreCase );
        private readonly StateStore stateStore = new StateStore();

        internal Project( ProjectInvocation invocation )
        {
            this.invocation = invocation ?? throw new ArgumentNullException( nameof(invocation) );
        }

        /// <summary>
        /// Gets the properties of the project: those of its files, overridden by those of the invocation.
        /// </summary>
        public PropertyCollection Properties { get; } = new PropertyCollection();

        /// <summary>
        /// Gets the project files of the invocation (<c>default</c> for the default project).
        /// </summary>
        public IList<string> ProjectConfigurationFiles => this.invocation.InvocationParameters.ProjectConfigurationFiles;

        /// <summary>
        /// Gets the add-ins (plug-in files) that the project uses: those of the invocation and of its files.
        /// </summary>
        public Set<string> AddIns { get; } = new Set<string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Gets the tasks of the project, in the order they run.
        /// </summary>
        public IList<Task> Tasks => this.tasks.OrderBy( t => t.Phase ).ToList();

        /// <summary>
        /// Gets the full path of the assembly that the project builds, once the project files are read.
        /// </summary>
        public string InputPath { get; private set; }

        public IStateStore StateStore => this.stateStore;

        /// <summary>
        /// Gets the assembly being built, loaded for reflection; <c>null</c> before the loading step has loaded it.
        /// </summary>
        public Assembly TargetAssembly => this.GetTargetAssembly( false );

        public Assembly GetTargetAssembly( bool throwIfMissing )
        {
            if ( this.targetAssembly == null && throwIfMissing )
                throw new InvalidOperationException( "The assembly of the project is not loaded." );

            return this.targetAssembly;
        }

        private Assembly targetAssembly;

        /// <summary>
        /// Adds a task to the project; it runs in <paramref name="phase"/> and serves the service interfaces it
        /// implements.
        /// </summary>
        public void AddTask( string taskName, Task task, TaskPhase phase )
        {
            this.tasks.Add( task );
            task.Attach( this, taskName, phase );
        }

        /// <summary>
        /// Gets the service of a kind: the first task of the project that implements it.
        /// </summary>
        public T GetService<T>( bool throwIfMissing = true ) where T : class, IService
        {
            T service = this.tasks.OfType<T>().FirstOrDefault();

            if ( service == null && throwIfMissing )
                throw new InvalidOperationException( string.Format( "The project has no service {0}.", typeof(T).FullName ) );

            return service;
        }

        public T GetServiceChecked<T>() where T : class, IService => this.GetService<T>( false );

        /// <summary>
        /// Evaluates an expression: each <c>{$Name}</c> is replaced by the value of the property <c>Name</c> (empty
        /// when it has none), <c>{{</c> and <c>}}</c> stand for braces.
        /// </summary>
        public string Evaluate( string expression )
        {
            return this.Evaluate( expression, 0 );
        }

        string IProject.EvaluateExpression( string expression ) => this.Evaluate( expression );

        private string Evaluate( string expression, int depth )
        {
            if ( expression == null || expression.IndexOfAny( new[] { '{', '}' } ) < 0 )
                return expression;

            if ( depth > 32 )
                throw new InvalidOperationException( string.Format( "The expression '{0}' refers to itself.", expression ) );

            StringBuilder result = new StringBuilder( expression.Length );

            for ( int i = 0; i < expression.Length; i++ )
            {
                char c = expression[i];

                if ( ( c == '{' || c == '}' ) && i + 1 < expression.Length && expression[i + 1] == c )
                {
                    result.Append( c );
                    i++;
                }
                else if ( c == '{' && i + 1 < expression.Length && expression[i + 1] == '$' )
                {
                    int end = expression.IndexOf( '}', i );
                    if ( end < 0 )
                        throw new FormatException( string.Format( "The expression '{0}' has no closing brace.", expression ) );

                    string name = expression.Substring( i + 2, end - i - 2 );
                    ProjectProperty property = this.Properties.GetProperty( name );
                    if ( property != null )
                    {
                        // Values given in project files are expressions themselves; values given by the host are not.
                        result.Append( property.IsExpression ? this.Evaluate( property.Value, depth + 1 ) : property.Value );
                    }

                    i = end;
                }
                else
                {
                    result.Append( c );
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Builds the project: reads its files, finds its input and loads it, then runs its tasks. Returns
        /// <c>false</c> when a step failed (it has written an error message).
        /// </summary>
        internal bool Execute()
        {
            using ( HostingTrace.Project?.Activity( "Project" ) )
            {
                if ( !this.LoadConfiguration() )
                    return false;

                string input = this.Evaluate( "{$Input}" );
                if ( string.IsNullOrEmpty( input ) )
                {
                    WriteMessage( MessageLocation.Unknown, SeverityType.Error, "ProjectInput", "The project has no input assembly (property Input)." );
                    return false;
                }

                this.InputPath = Path.GetFullPath( input );
                if ( !File.Exists( this.InputPath ) )
                {
                    WriteMessage( MessageLocation.Explicit( this.InputPath ), SeverityType.Error, "ProjectInput",
                                  string.Format( "The input assembly \"{0}\" does not exist.", this.InputPath ) );
                    return false;
                }

                HostingTrace.Project?.WriteLine( "Handing the input assembly {{{0}}} to the loading step.", this.InputPath );

                if ( !this.LoadModule( this.InputPath ) )
                    return false;

                foreach ( Task task in this.Tasks )
                {
                    HostingTrace.Project?.WriteLine( "Executing the task {{{0}}}.", task );

                    if ( !task.Execute() )
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The loading step proper: reads the input assembly into the engine's code model and sets
        /// <paramref name="loaded"/> (to <c>false</c> after writing an error). Implemented where the code model is.
        /// </summary>
        partial void LoadModuleCore( string path, ref bool? loaded );

        /// <summary>
        /// The loading step. Without the code model in this build of the engine, it reports that the assembly can't
        /// be loaded.
        /// </summary>
        private bool LoadModule( string path )
        {
            bool? loaded = null;
            this.LoadModuleCore( path, ref loaded );

            if ( loaded.HasValue )
                return loaded.Value;

            WriteMessage( MessageLocation.Explicit( path ), SeverityType.Error, "ProjectLoad",
                          string.Format( "Cannot load the assembly \"{0}\": the code model that reads assemblies is not part of this build of the engine.",
                                         path ) );
            return false;
        }

        /// <summary>
        /// Reads the project files (with the files they use) and sets the project's properties: those of the files
        /// first, then those of the invocation, which take precedence.
        /// </summary>
        private bool LoadConfiguration()
        {
            foreach ( string projectFile in this.ProjectConfigurationFiles )
            {
                if ( string.Equals( projectFile, defaultProjectName, StringComparison.OrdinalIgnoreCase ) )
                    continue;

                // A project file may be given as "path;name": the name selects a project of a solution-wide build.
                int semicolon = projectFile.LastIndexOf( ';' );
                string path = semicolon < 0 ? projectFile : projectFile.Substring( 0, semicolon );

                if ( !this.LoadProjectFile( Path.GetFullPath( path ) ) )
                    return false;
            }

            this.Properties.Merge( this.invocation.InvocationParameters.Properties );
            this.AddIns.AddRange( this.invocation.InvocationParameters.AddIns );

            return true;
        }

        private bool LoadProjectFile( string path )
        {
            if ( !this.loadedProjectFiles.Add( path ) )
                return true;

            HostingTrace.Project?.WriteLine( "Reading the project file {{{0}}}.", path );

            XDocument document;
            try
            {
                document = XDocument.Load( path, LoadOptions.SetLineInfo );
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException || e is XmlException )
            {
                WriteMessage( MessageLocation.Explicit( path ), SeverityType.Error, "ProjectFile",
                              string.Format( "Cannot read the project file \"{0}\": {1}", path, e.Message ) );
                return false;
            }

            XNamespace ns = ConfigurationNamespace;
            XElement root = document.Root;
            if ( root == null || root.Name != ns + "Project" )
            {
                WriteMessage( MessageLocation.Explicit( path ), SeverityType.Error, "ProjectFile",
                              string.Format( "The file \"{0}\" is not a project file (no Project element in {1}).", path, ConfigurationNamespace ) );
                return false;
            }

            string directory = Path.GetDirectoryName( path );

            foreach ( XElement element in root.Elements() )
            {
                if ( element.Name == ns + "Property" )
                {
                    string name = (string) element.Attribute( "Name" );
                    if ( string.IsNullOrEmpty( name ) )
                    {
                        WriteMessage( GetLocation( path, element ), SeverityType.Error, "ProjectFile", "A Property element has no Name." );
                        return false;
                    }

                    this.Properties.SetValue( name, (string) element.Attribute( "Value" ) ?? "", GetLocation( path, element ), true );
                }
                else if ( element.Name == ns + "Using" )
                {
                    string file = (string) element.Attribute( "File" ) ?? (string) element.Attribute( "PlugInFile" );
                    if ( string.IsNullOrEmpty( file ) )
                        continue;

                    string usedPath = Path.GetFullPath( Path.Combine( directory, this.Evaluate( file ) ) );

                    if ( IsProjectFile( usedPath ) )
                    {
                        if ( !this.LoadProjectFile( usedPath ) )
                            return false;
                    }
                    else
                    {
                        this.AddIns.Add( usedPath );
                    }
                }
            }

            return true;
        }

        private static bool IsProjectFile( string path )
        {
            string extension = Path.GetExtension( path );
            return string.Equals( extension, ".config", StringComparison.OrdinalIgnoreCase ) ||
                   string.Equals( extension, ".psproj", StringComparison.OrdinalIgnoreCase );
        }

        private static MessageLocation GetLocation( string path, XObject element )
        {
            IXmlLineInfo lineInfo = element;
            return lineInfo.HasLineInfo()
                ? MessageLocation.Explicit( path, lineInfo.LineNumber, lineInfo.LinePosition )
                : MessageLocation.Explicit( path );
        }

        private static void WriteMessage( MessageLocation location, SeverityType severity, string messageId, string text )
        {
            MessageSource.MessageSink?.Write( new Message( location, severity, messageId, text, null, "PostSharp.Compiler.Engine", null ) );
        }

        public void Dispose()
        {
            foreach ( Task task in this.tasks )
                task.Dispose();

            this.tasks.Clear();
        }
    }
}
