/*
 * Builds the project's tasks and services from configuration documents, keeping them in shared
 * state: the list of configurations, the task types by name, the plug-in files already read and
 * the flags propertiesMerged and moduleLoaded. AddConfiguration merges a configuration's
 * properties and task types, and LoadPlugIn finds, reads and adds further configurations,
 * recursing through their Using elements. AddTaskOfType creates a task from a factory, a task
 * type's implementation class or an XML element, adds the required dependencies recursively and,
 * once moduleLoaded is set, initializes it at once. AddTaskInstance registers the services each
 * task exports; AutoIncludeService and CreateConfiguredService supply a service nobody has
 * registered yet, and GetOrderedTasks sorts the tasks for running. The evaluation methods turn
 * expressions into booleans, enumeration values and convertible values, reporting PSH013 when a
 * value does not fit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;

namespace PostSharp.Sdk.Extensibility
{
    // The configuration layer of the project: configurations (application, plug-ins, projects) add properties, task
    // types and tasks; plug-ins are found in the plug-in directories and the search path; tasks are created by their
    // type's factory or implementation class, with their dependencies, and ordered by phase and dependency; services
    // are exported by tasks, and the task types marked AutoInclude join when their service is asked for.
    public sealed partial class Project
    {
        private const string plugInExtension = ".psplugin";

        /// <summary>
        /// Every configuration added so far, in load order; the search path and the configured
        /// services are read from it.
        /// </summary>
        private readonly List<BaseConfiguration> configurations = new List<BaseConfiguration>();
        /// <summary>
        /// Task types by name; a configuration that defines a name again replaces the earlier
        /// entry, so the last one added wins.
        /// </summary>
        private readonly TaskTypeConfigurationDictionary taskTypes = new TaskTypeConfigurationDictionary();
        /// <summary>
        /// Full paths of the plug-in files already read, compared ignoring case, so a plug-in named
        /// twice, or through two relative paths, is read only once.
        /// </summary>
        private readonly HashSet<string> loadedPlugInFiles = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        /// <summary>
        /// Service configurations whose delegate has already run, so each one creates at most one
        /// service over the project's lifetime.
        /// </summary>
        private readonly HashSet<ServiceConfiguration> createdServiceConfigurations = new HashSet<ServiceConfiguration>();
        /// <summary>
        /// When set, configurations added afterwards only fill properties that have no value yet
        /// (see AddConfiguration).
        /// </summary>
        private bool propertiesMerged;
        /// <summary>
        /// When set, a task is initialized as soon as it is added instead of waiting for the module
        /// to be read.
        /// </summary>
        private bool moduleLoaded;

        private void AddConfiguration( BaseConfiguration configuration )
        {
            this.configurations.Add( configuration );

            foreach ( PropertyConfiguration property in configuration.Properties )
            {
                // Once the invocation's properties are merged, a configuration loaded later (a plug-in) sets only the
                // properties that are not set yet.
                if ( !this.propertiesMerged || this.Properties[property.Name] == null )
                    this.Properties.SetValue( property.Name, property.Value, property.Location );
            }

            foreach ( TaskTypeConfiguration taskType in configuration.TaskTypes )
                this.taskTypes[taskType.Name] = taskType;
        }

        /// <summary>
        /// Loads every plug-in named by a Using element whose condition holds; a failure does not
        /// stop the loop, so each missing plug-in is reported, but the result is then false.
        /// </summary>
        private bool AddUsedPlugIns( BaseConfiguration configuration )
        {
            bool success = true;

            foreach ( UsingConfiguration usingConfiguration in configuration.Using )
            {
                if ( !this.EvaluateCondition( usingConfiguration.Condition, usingConfiguration.Location ) )
                    continue;

                // PlugInFile takes precedence over File; the value is an expression, and one that
                // evaluates to empty is skipped without a message.
                string plugIn = this.Evaluate( usingConfiguration.PlugInFile ?? usingConfiguration.File );
                if ( !string.IsNullOrEmpty( plugIn ) )
                    success &= this.LoadPlugIn( plugIn, usingConfiguration.Location );
            }

            return success;
        }

        private bool AddConfiguredTasks( BaseConfiguration configuration )
        {
            bool success = true;

            // Factory tasks come first, keyed by task-type name, then the tasks of XML elements,
            // whose local name is the task type; as in AddUsedPlugIns, a failure is remembered but
            // the loop goes on.
            foreach ( KeyValuePair<string, CreateTaskDelegate> factory in configuration.TaskFactories )
                success &= this.AddTaskOfType( factory.Key, factory.Value, configuration.Location, null ) != null;

            foreach ( XmlElement element in configuration.Tasks )
                success &= this.AddTaskOfType( element.LocalName, null, configuration.Location, element ) != null;

            return success;
        }

        private bool EvaluateCondition( string condition, MessageLocation location )
        {
            if ( string.IsNullOrEmpty( condition ) )
                return true;

            // An empty condition holds; otherwise it must evaluate to true. A condition that
            // evaluates to empty gives false without a message, and a value that is not a boolean
            // gives false after PSH013.
            return this.TryEvaluateBoolean( condition, out bool value, location ) && value;
        }

        /// <summary>
        /// Loads a plug-in: its configuration file (<c>Name.psplugin</c>, or the file given), found as a rooted or
        /// relative path, among the add-ins, in the directories of the search path (the configurations' entries and
        /// the properties <c>PlugInDirectory</c>, <c>UserPlugInDirectory</c>, <c>SearchPath</c>) or the files of
        /// <c>ResolvedReferences</c>; then the plug-ins it uses and the tasks it adds. <c>false</c> when it cannot be
        /// found or read (reported).
        /// </summary>
        public bool LoadPlugIn( string plugIn, MessageLocation location )
        {
            string file = this.FindPlugInFile( plugIn );
            if ( file == null )
            {
                messageSource.Write( location ?? MessageLocation.Unknown, SeverityType.Error, "PSH010", plugIn );
                return false;
            }

            // The duplicate check uses the full path of the file found, so a repeated load returns
            // true without reading or adding anything again.
            if ( !this.loadedPlugInFiles.Add( Path.GetFullPath( file ) ) )
                return true;

            CoreTrace.ProjectLoader?.WriteLine( "Loading the plug-in {0} from {1}.", plugIn, file );

            PlugInConfiguration configuration = XmlConfigurationManager.Deserialize<PlugInConfiguration>( file );
            if ( configuration == null )
                return false;

            // Properties and task types are added before the nested plug-ins load, so their Using
            // conditions and the search path can already use what this plug-in set.
            this.AddConfiguration( configuration );

            // A plug-in loaded while the project runs (by AutoDetect) adds its tasks at once; the others add theirs
            // when the module is read.
            return this.AddUsedPlugIns( configuration ) && ( !this.moduleLoaded || this.AddConfiguredTasks( configuration ) );
        }

        private string FindPlugInFile( string plugIn )
        {
            // The extension is appended unless already there, ignoring case: Logging gives
            // Logging.psplugin, and X.PSPLUGIN stays as it is.
            string fileName = plugIn.EndsWith( plugInExtension, StringComparison.OrdinalIgnoreCase ) ? plugIn : plugIn + plugInExtension;

            // A name with a directory part is used as given, relative to the current directory,
            // and is never searched for.
            if ( Path.IsPathRooted( fileName ) || fileName.IndexOfAny( new[] { '/', '\\' } ) >= 0 )
                return File.Exists( fileName ) ? fileName : null;

            // Lookup order is add-ins by file name, then each search directory, then the listed
            // files; the first file that exists wins.
            string addIn = ( this.AddIns ?? Enumerable.Empty<string>() ).FirstOrDefault( a => string.Equals( Path.GetFileName( a ), fileName, StringComparison.OrdinalIgnoreCase ) && File.Exists( a ) );
            if ( addIn != null )
                return addIn;

            foreach ( string directory in this.GetSearchPath( SearchPathKind.Directory ) )
            {
                string candidate = Path.Combine( directory, fileName );
                if ( File.Exists( candidate ) )
                    return candidate;
            }

            // Files of the search path match by file name only, ignoring case, whatever their
            // directory.
            return this.GetSearchPath( SearchPathKind.File )
                       .FirstOrDefault( f => string.Equals( Path.GetFileName( f ), fileName, StringComparison.OrdinalIgnoreCase ) && File.Exists( f ) );
        }

        private IEnumerable<string> GetSearchPath( SearchPathKind kind )
        {
            // Entries of the asked kind from every configuration come first, in load order, before
            // the property expressions.
            IEnumerable<string> expressions = this.configurations.SelectMany( c => c.SearchPath ).Where( s => s.PathKind == kind ).Select( s => s.Path );
            if ( kind == SearchPathKind.Directory )
                expressions = expressions.Concat( new[] { "{$PlugInDirectory}", "{$UserPlugInDirectory}", "{$SearchPath}" } );
            else
                expressions = expressions.Concat( new[] { "{$ResolvedReferences}" } );

            // The query is lazy, so the properties are evaluated each time a caller enumerates it.
            // Each value may hold a semicolon-separated list: "a; ;b" gives a and b. Duplicates
            // are removed by exact comparison, so C:\x and c:\x both stay.
            return expressions.Select( e => this.Evaluate( e ) )
                              .Where( v => !string.IsNullOrEmpty( v ) )
                              .SelectMany( v => v.Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
                              .Select( p => p.Trim() )
                              .Where( p => p.Length > 0 )
                              .Distinct( StringComparer.Ordinal );
        }

        /// <summary>
        /// Adds the task of a task type to the project unless it has one; <c>false</c> when the type is not defined or
        /// its task cannot be created (reported).
        /// </summary>
        public bool RequireTask( string taskTypeName, MessageLocation location )
        {
            return this.AddTaskOfType( taskTypeName, null, location, null ) != null;
        }

        private Task AddTaskOfType( string taskTypeName, CreateTaskDelegate factory, MessageLocation location, XmlElement element )
        {
            // A project holds at most one task per type name, compared ignoring case; an existing
            // task is returned as it is, and when an element is given it gets that element's
            // properties set as well.
            Task task = this.tasks.FirstOrDefault( t => string.Equals( t.TaskTypeName, taskTypeName, StringComparison.OrdinalIgnoreCase ) );
            if ( task != null )
                return element == null || this.SetTaskProperties( task, element ) ? task : null;

            this.taskTypes.TryGetValue( taskTypeName, out TaskTypeConfiguration taskType );

            // A factory alone is enough; its task then has no task type, so no phase, no exported
            // services and no dependencies.
            if ( taskType == null && factory == null )
            {
                messageSource.Write( location ?? MessageLocation.Unknown, SeverityType.Error, "PSH008", taskTypeName );
                return null;
            }

            // A factory given by the caller takes precedence over the task type's own delegate;
            // CreateTask falls back to the implementation class when both are null.
            task = this.CreateTask( taskTypeName, factory ?? taskType.CreateTaskDelegate, taskType );
            if ( task == null )
                return null;

            task.TaskTypeName = taskTypeName;
            task.TaskType = taskType;
            if ( taskType?.Phase != null )
            {
                // The phase name is parsed ignoring case, so any casing of a TaskPhase member name
                // is accepted.
                task.Phase = (TaskPhase) Enum.Parse( typeof(TaskPhase), taskType.Phase, true );
                task.HasPhase = true;
            }

            if ( element != null && !this.SetTaskProperties( task, element ) )
                return null;

            // The task is initialized once the tasks it requires are in (its Initialize reads their services).
            this.AddTaskInstance( task, false );

            if ( taskType != null )
            {
                // Only dependencies marked Required pull in tasks, recursively. The task is
                // already in the list, so a cycle back to it finds it in the lookup at the top and
                // ends there, and a failed dependency makes this call give null.
                foreach ( DependencyConfiguration dependency in taskType.Dependencies.Where( d => d.Required ) )
                {
                    if ( this.AddTaskOfType( dependency.TaskType, null, dependency.Location, null ) == null )
                        return null;
                }
            }

            // Initialization comes after all required dependencies are in; before the module is
            // read it is left for later.
            if ( this.moduleLoaded )
                task.InitializeTask( this );

            return task;
        }

        private Task CreateTask( string taskTypeName, CreateTaskDelegate factory, TaskTypeConfiguration taskType )
        {
            if ( factory != null )
                return factory( this );

            try
            {
                // The directory of the file that defined the task type is tried first when the
                // implementation's assembly is resolved.
                string directory = taskType.Root?.FileName == null ? null : Path.GetDirectoryName( taskType.Root.FileName );
                // With throwOnError true, Type.GetType calls the resolver for the assembly part of
                // the name, and a failure to resolve or load comes out as one of the exceptions
                // caught below.
                Type type = Type.GetType( taskType.Implementation, name => this.LoadPlugInAssembly( name, directory ), null, true );
                return (Task) Activator.CreateInstance( type );
            }
            catch ( Exception e ) when ( e is TypeLoadException || e is IOException || e is BadImageFormatException || e is InvalidCastException ||
                                         e is MissingMethodException || e is TargetInvocationException || e is ArgumentException )
            {
                // A constructor that throws arrives as TargetInvocationException, so its inner
                // message is the one reported.
                messageSource.Write( taskType.Location, SeverityType.Error, "PSH011", taskType.Implementation, taskTypeName, e.InnerException?.Message ?? e.Message );
                return null;
            }
        }

        private Assembly LoadPlugInAssembly( AssemblyName name, string directory )
        {
            // Name.dll is probed in the task type's directory, then in each search directory; a
            // null directory, for a task type with no file, is skipped.
            foreach ( string candidateDirectory in new[] { directory }.Concat( this.GetSearchPath( SearchPathKind.Directory ) ) )
            {
                if ( candidateDirectory == null )
                    continue;

                string file = Path.Combine( candidateDirectory, name.Name + ".dll" );
                if ( File.Exists( file ) )
                    return Assembly.LoadFrom( file );
            }

            // Without a file in any candidate directory, the assembly is loaded by name in the
            // usual way.
            return Assembly.Load( name );
        }

        private bool SetTaskProperties( Task task, XmlElement element )
        {
            foreach ( XmlAttribute attribute in element.Attributes )
            {
                // Namespace declarations are not task properties and are skipped.
                if ( attribute.Prefix == "xmlns" || attribute.Name == "xmlns" )
                    continue;

                // Attribute names match public instance properties ignoring case: timeout="30" on
                // a task with an int Timeout property sets it to 30.
                PropertyInfo property = task.GetType().GetProperty( attribute.LocalName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase );
                string value = this.Evaluate( attribute.Value );

                try
                {
                    // A missing or read-only property is turned into ArgumentException so that it
                    // is reported as PSH012, like a value that does not fit.
                    if ( property == null || !property.CanWrite || property.GetSetMethod() == null )
                        throw new ArgumentException();

                    // Enumerations are parsed by name ignoring case; other types go through
                    // Convert.ChangeType with the invariant culture, so "1.5" gives 1.5 for a
                    // double under any locale.
                    property.SetValue( task, property.PropertyType.IsEnum
                                           ? Enum.Parse( property.PropertyType, value, true )
                                           : Convert.ChangeType( value, property.PropertyType, CultureInfo.InvariantCulture ) );
                }
                catch ( Exception e ) when ( e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException )
                {
                    messageSource.Write( MessageLocation.Unknown, SeverityType.Error, "PSH012", task.TaskTypeName, attribute.LocalName, value );
                    // The first bad attribute stops the loop; properties set from earlier
                    // attributes keep their values.
                    return false;
                }
            }

            return true;
        }

        private void AddTaskInstance( Task task, bool initialize = true )
        {
            this.tasks.Add( task );

            if ( task.TaskType != null )
            {
                // A task asked for the services it provides knows its project (100's syntax task makes them of its module).
                task.Project = this;

                // Each exported service maps to the task itself when it implements the type,
                // otherwise to the first service its IServiceProvider<T> yields; a later task
                // exporting the same type replaces the earlier entry.
                foreach ( Type serviceType in task.TaskType.ExportedServices )
                {
                    if ( serviceType.IsInstanceOfType( task ) )
                        this.services[serviceType] = (IService) task;
                    else if ( GetProvidedService( task, serviceType ) is IService providedService )
                        this.services[serviceType] = providedService;
                }
            }

            // AddTaskOfType passes false and initializes the task itself once its dependencies are
            // in.
            if ( this.moduleLoaded && initialize )
                task.InitializeTask( this );

            // Listeners hear of the task only after its services are registered and, when due, it
            // is initialized.
            this.taskCollection?.OnTaskAdded( task );
        }

        /// <summary>
        /// The service of a type that a task supplies as an <see cref="IServiceProvider{T}"/>, or <c>null</c>.
        /// </summary>
        private static object GetProvidedService( Task task, Type serviceType )
        {
            // Only reference types deriving from IService can have a provider interface built for
            // them.
            if ( !typeof(IService).IsAssignableFrom( serviceType ) || serviceType.IsValueType )
                return null;

            Type providerType = typeof(IServiceProvider<>).MakeGenericType( serviceType );
            if ( !providerType.IsInstanceOfType( task ) )
                return null;

            // The service type is known only at run time, so GetServices is found and invoked by
            // reflection; the first service returned is used.
            IEnumerable services = (IEnumerable) providerType.GetMethod( nameof(IServiceProvider<IService>.GetServices) ).Invoke( task, null );
            return services?.Cast<object>().FirstOrDefault();
        }

        private bool AutoIncludeService( Type serviceType, out IService service )
        {
            service = null;

            // The first AutoInclude task type exporting the service is chosen; when there is none,
            // or its task cannot be added, the configured Service elements are tried instead.
            TaskTypeConfiguration taskType = this.taskTypes.Values.FirstOrDefault( t => t.AutoInclude && t.ExportedServices.Contains( serviceType ) );
            if ( taskType == null || this.AddTaskOfType( taskType.Name, null, MessageLocation.Unknown, null ) == null )
                return this.CreateConfiguredService( serviceType, out service );

            // The result depends on the new task having registered the service in AddTaskInstance,
            // either by implementing it or by providing it.
            return this.services.TryGetValue( serviceType, out service );
        }

        /// <summary>
        /// Creates the first service of the configurations (their <c>Service</c> elements) that implements
        /// <paramref name="serviceType"/>, once, and adds it under the service interfaces it implements.
        /// </summary>
        private bool CreateConfiguredService( Type serviceType, out IService service )
        {
            // The configurations are copied before the loop, so configurations added while a
            // service is being created do not disturb the enumeration.
            foreach ( ServiceConfiguration configuration in this.configurations.SelectMany( c => c.Services ).ToList() )
            {
                // A configuration without a delegate is skipped, and one already run is never run
                // again, even across calls.
                if ( configuration.CreateServiceDelegate == null || !this.createdServiceConfigurations.Add( configuration ) )
                    continue;

                IService created = configuration.CreateServiceDelegate( this );
                // The new service is registered under every interface it implements that derives
                // from IService, except IService itself, without replacing services already there.
                foreach ( Type type in created.GetType().GetInterfaces().Where( i => typeof(IService).IsAssignableFrom( i ) && i != typeof(IService) ) )
                {
                    if ( !this.services.ContainsKey( type ) )
                        this.services[type] = created;
                }

                // The loop stops as soon as the asked type is available, so later configurations
                // stay unrun until some other type needs them.
                if ( this.services.TryGetValue( serviceType, out service ) )
                    return true;
            }

            // Every configuration has been tried; this final lookup also finds a service
            // registered by an earlier call.
            return this.services.TryGetValue( serviceType, out service );
        }

        /// <summary>
        /// Gets the task of a given class; <c>null</c> (or an exception when <paramref name="throwIfMissing"/>) when the
        /// project has none.
        /// </summary>
        public T GetTask<T>( bool throwIfMissing = true ) where T : Task
        {
            // A task of a derived class also matches; the first one in the list is returned.
            T task = this.tasks.OfType<T>().FirstOrDefault();
            if ( task == null && throwIfMissing )
                throw new InvalidOperationException( "The project has no task " + typeof(T).Name + "." );

            return task;
        }

        /// <summary>
        /// Orders the tasks: by phase, and in a phase each after the tasks it depends on (a dependency of position
        /// <see cref="DependencyPosition.After"/> runs after the task that names it).
        /// </summary>
        private List<Task> GetOrderedTasks()
        {
            Dictionary<string, Task> byType = new Dictionary<string, Task>( StringComparer.OrdinalIgnoreCase );
            // The first task of each type name stands for that name in the dependency lookup.
            foreach ( Task task in this.tasks.Where( t => t.TaskTypeName != null ) )
            {
                if ( !byType.ContainsKey( task.TaskTypeName ) )
                    byType.Add( task.TaskTypeName, task );
            }

            Dictionary<Task, List<Task>> predecessors = this.tasks.ToDictionary( t => t, t => new List<Task>() );
            foreach ( Task task in this.tasks.Where( t => t.TaskType != null ) )
            {
                foreach ( DependencyConfiguration dependency in task.TaskType.Dependencies )
                {
                    // Dependencies on types with no task, or on the task's own type, are ignored.
                    if ( !byType.TryGetValue( dependency.TaskType, out Task other ) || other == task )
                        continue;

                    // Before puts the named task first; After puts the naming task first, so A
                    // depending on B with After adds A to the predecessors of B.
                    if ( dependency.Position == DependencyPosition.Before )
                        predecessors[task].Add( other );
                    else
                        predecessors[other].Add( task );
                }
            }

            List<Task> ordered = new List<Task>();
            HashSet<Task> visited = new HashSet<Task>();

            void Visit( Task task )
            {
                // Marking before recursing makes each task appear once and ends cycles, which are
                // then broken arbitrarily.
                if ( !visited.Add( task ) )
                    return;

                // Only predecessors in the same phase, with the same HasPhase, are followed; the
                // order across phases comes from the sort in the outer loop.
                foreach ( Task predecessor in predecessors[task].Where( p => p.HasPhase == task.HasPhase && p.Phase == task.Phase ) )
                    Visit( predecessor );

                ordered.Add( task );
            }

            // Tasks without a phase sort first as -1, then by the phase's numeric value; OrderBy
            // is stable, so the list order breaks ties.
            foreach ( Task task in this.tasks.OrderBy( t => t.HasPhase ? (int) t.Phase : -1 ) )
                Visit( task );

            return ordered;
        }

        #region IExpressionEvaluator

        public string Evaluate( string expression, MessageLocation messageLocation )
        {
            // The location is not used; the expression is evaluated the same way as with the other
            // overload.
            return this.Evaluate( expression );
        }

        /// <summary>
        /// Evaluates a boolean expression; an empty value is <c>false</c>.
        /// </summary>
        public bool TryEvaluateBoolean( string expression, out bool value, MessageLocation messageLocation = null )
        {
            string text = this.Evaluate( expression )?.Trim();
            value = false;

            // An empty result is a success with value false: an unset property in a condition
            // reads as false without a message.
            if ( string.IsNullOrEmpty( text ) )
                return true;

            // bool.TryParse ignores case, so " TRUE " trimmed gives true; "yes" falls through to
            // PSH013.
            if ( bool.TryParse( text, out value ) )
                return true;

            messageSource.Write( messageLocation ?? MessageLocation.Unknown, SeverityType.Error, "PSH013", expression, text, "boolean" );
            return false;
        }

        public bool TryEvaluateEnum<T>( string expression, out T value, MessageLocation messageLocation = null )
        {
            bool success = this.TryEvaluateEnum( expression, typeof(T), out object result, messageLocation );
            // On failure the output is default(T), never a partially parsed value.
            value = success ? (T) result : default;
            return success;
        }

        public bool TryEvaluateEnum<T>( string expression, T defaultValue, out T value, MessageLocation messageLocation = null )
        {
            // A blank result gives the default value and success, unlike the overload below, which
            // gives false for an empty value.
            if ( string.IsNullOrWhiteSpace( this.Evaluate( expression ) ) )
            {
                value = defaultValue;
                return true;
            }

            return this.TryEvaluateEnum( expression, out value, messageLocation );
        }

        /// <summary>
        /// Evaluates an expression that names a value of an enumeration (case ignored); <c>false</c> when it is empty,
        /// and an error when it names no value.
        /// </summary>
        public bool TryEvaluateEnum( string expression, Type enumType, out object value, MessageLocation messageLocation = null )
        {
            string text = this.Evaluate( expression )?.Trim();
            value = null;

            // An empty value gives false without a message, so callers cannot tell it apart from
            // an error by the return value alone.
            if ( string.IsNullOrEmpty( text ) )
                return false;

            try
            {
                // Enum.Parse also accepts numbers and comma-separated names, so "3" succeeds even
                // when 3 names no member.
                value = Enum.Parse( enumType, text, true );
                return true;
            }
            catch ( ArgumentException )
            {
                messageSource.Write( messageLocation ?? MessageLocation.Unknown, SeverityType.Error, "PSH013", expression, text, enumType.Name );
                return false;
            }
        }

        public bool TryEvaluateConvertible<T>( string expression, out T value, MessageLocation messageLocation = null ) where T : IConvertible
        {
            bool success = this.TryEvaluateConvertible( expression, typeof(T), out object result, messageLocation );
            value = success ? (T) result : default;
            return success;
        }

        /// <summary>
        /// Evaluates an expression and converts it; <c>false</c> when it is empty, and an error when it does not convert.
        /// </summary>
        public bool TryEvaluateConvertible( string expression, Type convertibleType, out object value, MessageLocation messageLocation = null )
        {
            // The value is not trimmed here, unlike the boolean and enumeration cases.
            string text = this.Evaluate( expression );
            value = null;

            if ( string.IsNullOrEmpty( text ) )
                return false;

            try
            {
                // The invariant culture makes "1.5" convert to a double of 1.5 on any machine; a
                // value outside the target range, such as "300" for a byte, is reported as PSH013.
                value = Convert.ChangeType( text, convertibleType, CultureInfo.InvariantCulture );
                return true;
            }
            catch ( Exception e ) when ( e is FormatException || e is InvalidCastException || e is OverflowException )
            {
                messageSource.Write( messageLocation ?? MessageLocation.Unknown, SeverityType.Error, "PSH013", expression, text, convertibleType.Name );
                return false;
            }
        }

        #endregion
    }
}
