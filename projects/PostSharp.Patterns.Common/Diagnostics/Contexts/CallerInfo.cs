using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Describes the attributes of the caller of a logging method.
    /// </summary>
    [Flags]
    public enum CallerAttributes
    {
        None = 0,

        /// <summary>
        /// The caller is an async method.
        /// </summary>
        IsAsync = 1
    }

    /// <summary>
    /// A position in a source file.
    /// </summary>
    public readonly struct SourceLineInfo
    {
        public SourceLineInfo( string file, int line, int column )
        {
            this.File = file;
            this.Line = line;
            this.Column = column;
        }

        public string File { get; }

        public int Line { get; }

        public int Column { get; }

        /// <summary>
        /// Gets whether the position is unknown.
        /// </summary>
        public bool IsNull => this.File == null;

        public override string ToString() => this.IsNull ? "" : $"{this.File}({this.Line},{this.Column})";
    }

    /// <summary>
    /// Describes the code that calls a logging method: its type, method and source position. The weaver passes a
    /// known <see cref="CallerInfo"/>; otherwise <see cref="GetDynamic"/> finds it from the call stack.
    /// </summary>
    public readonly struct CallerInfo
    {
        private readonly Type sourceType;

        public CallerInfo( Type sourceType, string methodName = null, string file = null, int line = 0, int column = 0, CallerAttributes attributes = CallerAttributes.None )
        {
            this.sourceType = sourceType;
            this.MethodName = methodName;
            this.SourceLineInfo = new SourceLineInfo( file, line, column );
            this.Attributes = attributes;
        }

        public CallerInfo( RuntimeTypeHandle sourceTypeToken, string methodName, string file, int line, int column, CallerAttributes attributes )
            : this( Type.GetTypeFromHandle( sourceTypeToken ), methodName, file, line, column, attributes )
        {
        }

        /// <summary>
        /// Gets the type of the caller.
        /// </summary>
        public Type SourceType => this.sourceType;

        /// <summary>
        /// Gets the handle of the type of the caller.
        /// </summary>
        public RuntimeTypeHandle SourceTypeToken => this.sourceType?.TypeHandle ?? default;

        public string MethodName { get; }

        public SourceLineInfo SourceLineInfo { get; }

        public CallerAttributes Attributes { get; }

        /// <summary>
        /// Gets whether nothing is known about the caller.
        /// </summary>
        public bool IsNull => this.sourceType == null;

        /// <summary>
        /// Gets the caller from the call stack.
        /// </summary>
        /// <param name="skipFrames">Number of frames above the method that calls <see cref="GetDynamic"/>.</param>
        [MethodImpl( MethodImplOptions.NoInlining )]
        public static CallerInfo GetDynamic( int skipFrames )
        {
            var frame = new StackFrame( skipFrames + 1, true );
            var method = frame.GetMethod();

            if ( method == null )
            {
                return default;
            }

            var isAsync = false;
            var type = method.DeclaringType;
            var methodName = method.Name;

            // The state machine of an async method or iterator is nested in the type that declares the method.
            if ( type != null && type.DeclaringType != null && typeof(IAsyncStateMachine).IsAssignableFrom( type ) )
            {
                isAsync = true;
                var name = type.Name;
                methodName = name.StartsWith( "<", StringComparison.Ordinal ) && name.IndexOf( '>' ) > 0
                    ? name.Substring( 1, name.IndexOf( '>' ) - 1 )
                    : methodName;
                type = type.DeclaringType;
            }

            return new CallerInfo(
                type,
                methodName,
                frame.GetFileName(),
                frame.GetFileLineNumber(),
                frame.GetFileColumnNumber(),
                isAsync ? CallerAttributes.IsAsync : CallerAttributes.None );
        }

        public override string ToString() => this.IsNull ? "(unknown caller)" : this.sourceType.FullName + "." + this.MethodName;
    }
}
