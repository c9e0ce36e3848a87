// The members of the namespace source that the main-line verbosity configuration (022), type sources and the
// multiplexer (111) use, beside 095's LoggingNamespaceSource (partial).
using System;

namespace PostSharp.Patterns.Diagnostics
{
    public partial class LoggingNamespaceSource
    {
        /// <summary>
        /// Occurs when the minimal level of the source changes.
        /// </summary>
        public event Action LogLevelChanged;

        internal LoggingNamespaceSource( LoggingBackend backend, LoggingVerbosityConfiguration verbosityConfiguration, string role )
            : this( backend, role )
        {
            this.VerbosityManager = verbosityConfiguration;
        }

        /// <summary>
        /// Gets the level that sources have until it is set.
        /// </summary>
        protected LogLevel DefaultLevel => defaultLevel;

        /// <summary>
        /// Gets whether the role is one of the logging library's own.
        /// </summary>
        public bool IsSystemRole => LoggingRoles.IsSystemRole( this.Role );

        /// <summary>
        /// Gets the child namespace of a name, creating it if needed. A source of the same name (e.g. a type that
        /// encloses nested types) serves as the namespace.
        /// </summary>
        internal LoggingNamespaceSource GetOrCreateNamespaceChild( string name )
        {
            var children = this.GetOrCreateChildren();

            if ( children.TryGetValue( name, out var child ) )
            {
                return child;
            }

            return children.GetOrAdd( name, new LoggingNamespaceSource( this, name ) { VerbosityManager = this.VerbosityManager } );
        }

        /// <summary>
        /// Gets the child source of a name (a type or a source name), creating it (as a type source of the backend)
        /// if needed. A namespace of the same name made before gives way to the source, which takes its level and
        /// children.
        /// </summary>
        internal LoggingTypeSource GetOrCreateChild( string name, Type type )
        {
            var children = this.GetOrCreateChildren();

            while ( true )
            {
                if ( !children.TryGetValue( name, out var child ) )
                {
                    var newChild = this.CreateChild( name, type );

                    if ( children.TryAdd( name, newChild ) )
                    {
                        return newChild;
                    }
                }
                else if ( child is LoggingTypeSource typeSource )
                {
                    return typeSource;
                }
                else
                {
                    var newChild = this.CreateChild( name, type );
                    newChild.children = child.children;
                    newChild.Level = child.Level;

                    if ( children.TryUpdate( name, newChild, child ) )
                    {
                        return newChild;
                    }
                }
            }
        }

        private LoggingTypeSource CreateChild( string name, Type type )
        {
            var verbosityManager = this.VerbosityManager ?? throw new InvalidOperationException( $"The source {this.FullName} has no verbosity configuration." );

            return type != null ? verbosityManager.CreateTypeSource( this, type ) : verbosityManager.CreateTypeSource( this, name );
        }

        /// <summary>
        /// Sets the minimal level of this source (not of its children).
        /// </summary>
        private protected virtual void SetLevelInternal( LogLevel level )
        {
            this.Level = level;
            this.LogLevelChanged?.Invoke();
        }
    }
}
