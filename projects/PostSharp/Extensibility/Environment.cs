using System;
using System.Reflection;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Service that the weaver's project exposes to build-time code (see <see cref="IProject.GetService{T}"/>).
    /// </summary>
    public interface IService
    {
    }

    /// <summary>
    /// The project that the weaver is processing, as build-time code (aspect validation and initialization) sees it.
    /// </summary>
    public interface IProject
    {
        /// <summary>
        /// Gets a service of the project, or <c>null</c> if the project has none (or throws if
        /// <paramref name="throwIfMissing"/> is set).
        /// </summary>
        T GetService<T>( bool throwIfMissing = false ) where T : class, IService;

        /// <summary>
        /// Evaluates an expression with project properties, for instance <c>{$Configuration}</c>.
        /// </summary>
        string EvaluateExpression( string expression );

        IStateStore StateStore { get; }

        Assembly TargetAssembly { get; }
    }

    /// <summary>
    /// Stores one object per type for the duration of a project (caches of build-time code).
    /// </summary>
    public interface IStateStore
    {
        T Get<T>() where T : class;

        void Set<T>( T value ) where T : class;

        T GetOrAdd<T>( Func<T> getter );

        T GetOrNew<T>() where T : new();
    }

    /// <summary>
    /// Tells build-time code whether it runs inside the weaver, and gives the project that the weaver processes.
    /// </summary>
    public static class PostSharpEnvironment
    {
        [ThreadStatic]
        private static IProject currentProject;

        /// <summary>
        /// Gets the project that the weaver processes on the current thread, or <c>null</c> at run time. The weaver
        /// sets it (the setter is internal to the library and the engine).
        /// </summary>
        public static IProject CurrentProject
        {
            get { return currentProject; }
            internal set { currentProject = value; }
        }

        /// <summary>
        /// Gets whether the current code runs inside the weaver (at build time).
        /// </summary>
        public static bool IsPostSharpRunning
        {
            get { return currentProject != null; }
        }
    }

    /// <summary>
    /// A resource given by a project resource provider: a named object.
    /// </summary>
    public sealed class ProjectResource
    {
        public ProjectResource( string name, object value )
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    /// <summary>
    /// Annotation (custom attribute) that validates its target at build time.
    /// </summary>
    public interface IValidableAnnotation
    {
        bool CompileTimeValidate( object target );
    }

    /// <summary>
    /// Tells the weaver not to call <see cref="IValidableAnnotation.CompileTimeValidate"/> on the annotations of this type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Interface, Inherited = false )]
    public sealed class SuppressAnnotationValidationAttribute : Attribute
    {
    }

    /// <summary>
    /// Tells the weaver that an element bears inherited custom attributes (the ids of the multicast attributes that
    /// derived elements inherit).
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class HasInheritedAttribute : Attribute
    {
        public HasInheritedAttribute()
        {
        }

        public HasInheritedAttribute( long[] ids )
        {
            this.Ids = ids;
        }

        public long[] Ids { get; private set; }
    }

    /// <summary>
    /// Requires the weaver to process the assembly that uses the type bearing this attribute (the plug-in and task
    /// named here are loaded).
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Assembly, AllowMultiple = true, Inherited = true )]
    public sealed class RequirePostSharpAttribute : Attribute
    {
        public RequirePostSharpAttribute( string plugIn, string task )
        {
            this.PlugIn = plugIn;
            this.Task = task;
        }

        public string PlugIn { get; private set; }

        public string Task { get; private set; }
    }

    /// <summary>
    /// Family of a target framework, named by its framework identifier (for instance <c>.NETFramework</c>); compares
    /// with other families and with identifier strings, ignoring case.
    /// </summary>
    [Serializable]
    public sealed class TargetFrameworkFamily : IEquatable<TargetFrameworkFamily>
    {
        public static readonly TargetFrameworkFamily NetFramework = new TargetFrameworkFamily( ".NETFramework" );
        public static readonly TargetFrameworkFamily NETCoreApp = new TargetFrameworkFamily( ".NETCoreApp" );
        public static readonly TargetFrameworkFamily NetStandard = new TargetFrameworkFamily( ".NETStandard" );
        public static readonly TargetFrameworkFamily NetCore = new TargetFrameworkFamily( ".NETCore" );
        public static readonly TargetFrameworkFamily NetPortable = new TargetFrameworkFamily( ".NETPortable" );

        public TargetFrameworkFamily( string value )
        {
            if ( value == null )
                throw new ArgumentNullException( "value" );

            this.Value = value;
        }

        public string Value { get; private set; }

        public bool Equals( TargetFrameworkFamily other )
        {
            return other != null && string.Equals( this.Value, other.Value, StringComparison.OrdinalIgnoreCase );
        }

        public override bool Equals( object obj )
        {
            string name = obj as string;
            if ( name != null )
                return string.Equals( this.Value, name, StringComparison.OrdinalIgnoreCase );

            return this.Equals( obj as TargetFrameworkFamily );
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode( this.Value );
        }

        public static bool operator ==( TargetFrameworkFamily left, TargetFrameworkFamily right )
        {
            return ReferenceEquals( left, null ) ? ReferenceEquals( right, null ) : left.Equals( right );
        }

        public static bool operator !=( TargetFrameworkFamily left, TargetFrameworkFamily right )
        {
            return !( left == right );
        }

        public override string ToString()
        {
            return this.Value;
        }
    }
}
