using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    /// <summary>
    /// Options of a property of a record or activity.
    /// </summary>
    public readonly struct LoggingPropertyOptions
    {
        public LoggingPropertyOptions( bool isInherited = false, bool isBaggage = false, bool isRendered = true, bool isNonSensitive = false, IFormatter formatter = null )
        {
            this.IsInherited = isInherited;
            this.IsBaggage = isBaggage;
            this.IsRendered = isRendered;
            this.IsNonSensitive = isNonSensitive;
            this.Formatter = formatter;
        }

        /// <summary>
        /// Gets whether the property passes from an activity to the records and activities inside it.
        /// </summary>
        public bool IsInherited { get; }

        /// <summary>
        /// Gets whether the property passes to remote callees (correlation headers).
        /// </summary>
        public bool IsBaggage { get; }

        /// <summary>
        /// Gets whether text backends write the property.
        /// </summary>
        public bool IsRendered { get; }

        /// <summary>
        /// Gets whether the value is known to hold no sensitive data.
        /// </summary>
        public bool IsNonSensitive { get; }

        /// <summary>
        /// Gets the formatter of the value, or <c>null</c> for the default one.
        /// </summary>
        public IFormatter Formatter { get; }
    }

    /// <summary>
    /// Options of a visit of properties.
    /// </summary>
    public readonly struct LoggingPropertyVisitorOptions
    {
        public LoggingPropertyVisitorOptions( bool onlyInherited, bool includeInherited, bool includeNotRendered )
        {
            this.OnlyInherited = onlyInherited;
            this.IncludeInherited = includeInherited;
            this.IncludeNotRendered = includeNotRendered;
        }

        /// <summary>
        /// Gets whether only the inherited properties are visited.
        /// </summary>
        public bool OnlyInherited { get; }

        /// <summary>
        /// Gets whether the properties inherited from the parent contexts are visited too.
        /// </summary>
        public bool IncludeInherited { get; }

        /// <summary>
        /// Gets whether the properties that text backends do not write are visited too.
        /// </summary>
        public bool IncludeNotRendered { get; }

        public LoggingPropertyVisitorOptions WithOnlyInherited( bool onlyInherited )
            => new LoggingPropertyVisitorOptions( onlyInherited, this.IncludeInherited, this.IncludeNotRendered );
    }

    /// <summary>
    /// A name and a value (the object form of a property, passed to <see cref="Contexts.LoggingPropertyVisitor{T}"/>).
    /// </summary>
    public sealed class LoggingProperty
    {
        public LoggingProperty( string name, object value )
        {
            this.Name = name;
            this.Value = value;
        }

        public LoggingProperty( string name, object value, in LoggingPropertyOptions options ) : this( name, value )
        {
            this.IsRendered = options.IsRendered;
            this.IsInherited = options.IsInherited;
            this.IsBaggage = options.IsBaggage;
            this.Formatter = options.Formatter;
        }

        /// <summary>
        /// Gets whether text backends write the property.
        /// </summary>
        public bool IsRendered { get; } = true;

        public bool IsInherited { get; }

        public bool IsBaggage { get; }

        /// <summary>
        /// Gets the formatter of the value, or <c>null</c> for the default one.
        /// </summary>
        public IFormatter Formatter { get; }

        public string Name { get; }

        public object Value { get; }

        public override string ToString() => $"{this.Name}={this.Value}";
    }

    /// <summary>
    /// Describes how the properties of an object given as <see cref="LogEventData.Data"/> are read. The default
    /// metadata reads the public properties (e.g. of an anonymous type).
    /// </summary>
    public class LogEventMetadata
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> properties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// The metadata of objects whose public properties are the record's properties.
        /// </summary>
        public static LogEventMetadata Default { get; } = new LogEventMetadata( null );

        public LogEventMetadata( string name, Type expressionModelType = null )
        {
            this.Name = name;
            this.ExpressionModelType = expressionModelType;
        }

        /// <summary>
        /// Gets the name of the kind of event (matched by the <c>type</c> attribute of transaction policies).
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the type that the expressions of transaction policies see, or <c>null</c> for the type of the data.
        /// </summary>
        public Type ExpressionModelType { get; }

        /// <summary>
        /// Gets the object that the expressions of transaction policies see.
        /// </summary>
        public virtual T GetExpressionModel<T>( object data ) => (T) data;

        /// <summary>
        /// Visits the properties of <paramref name="data"/>.
        /// </summary>
        public virtual void VisitProperties<TState>( object data, ILoggingPropertyVisitor<TState> visitor, ref TState state )
        {
            if ( data == null )
            {
                return;
            }

            var options = new LoggingPropertyOptions();

            foreach ( var property in properties.GetOrAdd( data.GetType(), t => t.GetProperties( BindingFlags.Public | BindingFlags.Instance ) ) )
            {
                if ( property.GetIndexParameters().Length == 0 )
                {
                    visitor.Visit( property.Name, property.GetValue( data ), in options, ref state );
                }
            }
        }
    }

    /// <summary>
    /// The properties of a record or activity: those of an object (<see cref="Data"/>, read through
    /// <see cref="Metadata"/>) and the properties added with <see cref="WithAdditionalProperty{T}"/>.
    /// </summary>
    public readonly struct LogEventData
    {
        private readonly AdditionalProperty additionalProperties;

        private LogEventData( object data, LogEventMetadata metadata, AdditionalProperty additionalProperties )
        {
            this.Data = data;
            this.Metadata = metadata;
            this.additionalProperties = additionalProperties;
        }

        /// <summary>
        /// Creates a <see cref="LogEventData"/> whose properties are the public properties of an object (e.g. of an
        /// anonymous type), or the items of an array of <see cref="LoggingProperty"/>.
        /// </summary>
        public static LogEventData Create( object data, LogEventMetadata metadata = null )
        {
            if ( data is LogEventData eventData )
            {
                return eventData;
            }

            return new LogEventData( data, data == null ? null : metadata ?? LogEventMetadata.Default, null );
        }

        /// <summary>
        /// Gets the object that holds the properties, or <c>null</c>.
        /// </summary>
        public object Data { get; }

        public LogEventMetadata Metadata { get; }

        /// <summary>
        /// Gets whether there is no property.
        /// </summary>
        public bool IsEmpty => this.Data == null && this.additionalProperties == null;

        /// <summary>
        /// Gets whether a property passes to the contexts inside the one that owns it.
        /// </summary>
        public bool HasInheritedProperty
        {
            get
            {
                for ( var p = this.additionalProperties; p != null; p = p.Next )
                {
                    if ( p.Options.IsInherited )
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a copy that has one more property.
        /// </summary>
        public LogEventData WithAdditionalProperty<T>( string name, T value, in LoggingPropertyOptions options = default )
            => new LogEventData( this.Data, this.Metadata, new AdditionalProperty<T>( name, value, options, this.additionalProperties ) );

        /// <summary>
        /// Visits the properties.
        /// </summary>
        public void VisitProperties<TState>( ILoggingPropertyVisitor<TState> visitor, ref TState state, in LoggingPropertyVisitorOptions options = default )
        {
            if ( visitor == null )
            {
                throw new ArgumentNullException( nameof(visitor) );
            }

            if ( !options.OnlyInherited )
            {
                if ( this.Data is LoggingProperty[] array )
                {
                    foreach ( var property in array )
                    {
                        var propertyOptions = new LoggingPropertyOptions( property.IsInherited, property.IsBaggage, property.IsRendered, false, property.Formatter );
                        visitor.Visit( property.Name, property.Value, in propertyOptions, ref state );
                    }
                }
                else
                {
                    this.Metadata?.VisitProperties( this.Data, visitor, ref state );
                }
            }

            // Properties are kept most recent first; they are visited in the order they were added.
            var stack = new Stack<AdditionalProperty>();

            for ( var p = this.additionalProperties; p != null; p = p.Next )
            {
                stack.Push( p );
            }

            while ( stack.Count > 0 )
            {
                var p = stack.Pop();

                if ( ( !options.OnlyInherited || p.Options.IsInherited ) && ( options.IncludeNotRendered || p.Options.IsRendered ) )
                {
                    p.Visit( visitor, ref state );
                }
            }
        }

        public override string ToString() => this.Data?.ToString() ?? "";

        public bool Equals( LogEventData other )
            => ReferenceEquals( this.Data, other.Data ) && ReferenceEquals( this.Metadata, other.Metadata ) &&
               ReferenceEquals( this.additionalProperties, other.additionalProperties );

        public override bool Equals( object obj ) => obj is LogEventData other && this.Equals( other );

        public override int GetHashCode() => ( this.Data?.GetHashCode() ?? 0 ) ^ ( this.additionalProperties?.GetHashCode() ?? 0 );

        public static bool operator ==( LogEventData left, LogEventData right ) => left.Equals( right );

        public static bool operator !=( LogEventData left, LogEventData right ) => !left.Equals( right );

        private abstract class AdditionalProperty
        {
            protected AdditionalProperty( string name, in LoggingPropertyOptions options, AdditionalProperty next )
            {
                this.Name = name;
                this.Options = options;
                this.Next = next;
            }

            public string Name { get; }

            public LoggingPropertyOptions Options { get; }

            public AdditionalProperty Next { get; }

            public abstract void Visit<TState>( ILoggingPropertyVisitor<TState> visitor, ref TState state );
        }

        private sealed class AdditionalProperty<T> : AdditionalProperty
        {
            private readonly T value;

            public AdditionalProperty( string name, T value, in LoggingPropertyOptions options, AdditionalProperty next )
                : base( name, options, next )
            {
                this.value = value;
            }

            public override void Visit<TState>( ILoggingPropertyVisitor<TState> visitor, ref TState state )
            {
                var options = this.Options;
                visitor.Visit( this.Name, this.value, in options, ref state );
            }
        }
    }
}
