using System;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="Arguments"/> kept in an array; woven code uses it for methods with more than eight parameters.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class ArgumentsArray : Arguments
    {
        public ArgumentsArray( object[] arguments )
        {
            this.Arguments = arguments ?? throw new ArgumentNullException( nameof(arguments) );
        }

        /// <summary>
        /// Gets the array that holds the arguments (woven code reads output arguments back from it).
        /// </summary>
        public object[] Arguments { get; }

        public override int Count => this.Arguments.Length;

        public override object GetArgument( int index ) => this.Arguments[index];

        public override void SetArgument( int index, object value ) => this.Arguments[index] = value;

        public override PostSharp.Aspects.Arguments Clone() => new ArgumentsArray( (object[]) this.Arguments.Clone() );
    }
}
