/*
 * Fixed-arity Arguments containers for calls with one to eight parameters. Each argument lives in
 * its own public field, typed by the matching generic parameter, and advices reach the same fields
 * by position through GetArgument and SetArgument, with position i mapped to field Arg{i}. Reading
 * through GetArgument boxes value-type fields, and writing through SetArgument casts the object
 * back to the field type. Count is the arity fixed by the class, and any position outside 0 to
 * Count-1 throws ArgumentOutOfRangeException without touching a field.
 */
using System;
using System.Diagnostics;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// <see cref="Arguments"/> of a call with 1 parameter, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0> : Arguments
    {
        /// <summary>
        /// A public field rather than a property, so it can be read, written or passed by reference
        /// directly; it holds default(T0) until something writes it.
        /// </summary>
        public T0 Arg0;

        /// <summary>
        /// A constant; it does not depend on which fields have been written.
        /// </summary>
        public override int Count => 1;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    // Example: with T0 = int and Arg0 = 7, GetArgument(0) returns a boxed copy of
                    // 7, so later writes to Arg0 do not show in that object.
                    return this.Arg0;
                default:
                    // Negative indexes end here too, since 0 is the only listed case.
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    // For a value-type T0 this is an unboxing conversion: a boxed long written
                    // into an int field throws InvalidCastException, null into an int field throws
                    // NullReferenceException, while null into an int? field stores null.
                    this.Arg0 = (T0) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 2 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1> : Arguments
    {
        /// <summary>
        /// Example: a call f(3, "a") held as Arguments&lt;int, string&gt; has Arg0 = 3, Arg1 = "a"
        /// and Count = 2.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;

        public override int Count => 2;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    // A reference-type argument comes back as the same reference, so changes made
                    // through the returned object reach the argument itself.
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    // Each case writes only its own field; the other argument keeps its value.
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                default:
                    // SetArgument(2, x) on this two-argument container ends here, and nothing is
                    // written.
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 3 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2> : Arguments
    {
        /// <summary>
        /// Positions 0 to 2 map one to one onto these three fields.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;

        public override int Count => 3;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    // A reference-type T2 accepts null; an object of an unrelated type throws
                    // InvalidCastException before the field changes.
                    this.Arg2 = (T2) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 4 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2, T3> : Arguments
    {
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;
        public T3 Arg3;

        /// <summary>
        /// Valid positions run from 0 to 3, one per field.
        /// </summary>
        public override int Count => 4;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                case 3:
                    return this.Arg3;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    this.Arg2 = (T2) value;
                    break;
                case 3:
                    // Example: with T3 = string, SetArgument(3, 5) throws InvalidCastException and
                    // Arg3 keeps its old value.
                    this.Arg3 = (T3) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 5 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2, T3, T4> : Arguments
    {
        /// <summary>
        /// Five fields cover positions 0 to 4, so GetArgument(5) throws here even though the
        /// six-argument container accepts it.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;
        public T3 Arg3;
        public T4 Arg4;

        public override int Count => 5;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                case 3:
                    return this.Arg3;
                case 4:
                    return this.Arg4;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        /// <summary>
        /// Works like the smaller containers, only with one more case; the cast for each position
        /// uses that position's own type parameter.
        /// </summary>
        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    this.Arg2 = (T2) value;
                    break;
                case 3:
                    this.Arg3 = (T3) value;
                    break;
                case 4:
                    this.Arg4 = (T4) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 6 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2, T3, T4, T5> : Arguments
    {
        /// <summary>
        /// Six fields cover positions 0 to 5; each starts at the default of its type until written.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;
        public T3 Arg3;
        public T4 Arg4;
        public T5 Arg5;

        public override int Count => 6;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                case 3:
                    return this.Arg3;
                case 4:
                    return this.Arg4;
                case 5:
                    return this.Arg5;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    this.Arg2 = (T2) value;
                    break;
                case 3:
                    this.Arg3 = (T3) value;
                    break;
                case 4:
                    this.Arg4 = (T4) value;
                    break;
                case 5:
                    this.Arg5 = (T5) value;
                    break;
                default:
                    // Reached by any index from 6 upward and by every negative index.
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 7 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2, T3, T4, T5, T6> : Arguments
    {
        /// <summary>
        /// Seven fields cover positions 0 to 6.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;
        public T3 Arg3;
        public T4 Arg4;
        public T5 Arg5;
        public T6 Arg6;

        public override int Count => 7;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                case 3:
                    return this.Arg3;
                case 4:
                    return this.Arg4;
                case 5:
                    return this.Arg5;
                case 6:
                    return this.Arg6;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        /// <summary>
        /// Example: with T6 = double, SetArgument(6, 1.5) stores 1.5 in Arg6, while SetArgument(6,
        /// 1) throws, because a boxed int does not unbox to double.
        /// </summary>
        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    this.Arg2 = (T2) value;
                    break;
                case 3:
                    this.Arg3 = (T3) value;
                    break;
                case 4:
                    this.Arg4 = (T4) value;
                    break;
                case 5:
                    this.Arg5 = (T5) value;
                    break;
                case 6:
                    this.Arg6 = (T6) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }

    /// <summary>
    /// <see cref="Arguments"/> of a call with 8 parameters, one typed field per argument; woven code writes the fields.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public sealed class Arguments<T0, T1, T2, T3, T4, T5, T6, T7> : Arguments
    {
        /// <summary>
        /// The largest container in this set; its eight fields cover positions 0 to 7.
        /// </summary>
        public T0 Arg0;
        public T1 Arg1;
        public T2 Arg2;
        public T3 Arg3;
        public T4 Arg4;
        public T5 Arg5;
        public T6 Arg6;
        public T7 Arg7;

        /// <summary>
        /// Always 8, the highest arity among these containers.
        /// </summary>
        public override int Count => 8;

        public override object GetArgument( int index )
        {
            switch ( index )
            {
                case 0:
                    return this.Arg0;
                case 1:
                    return this.Arg1;
                case 2:
                    return this.Arg2;
                case 3:
                    return this.Arg3;
                case 4:
                    return this.Arg4;
                case 5:
                    return this.Arg5;
                case 6:
                    return this.Arg6;
                case 7:
                    // The last valid position; GetArgument(8) falls through to the default case.
                    return this.Arg7;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        public override void SetArgument( int index, object value )
        {
            switch ( index )
            {
                case 0:
                    this.Arg0 = (T0) value;
                    break;
                case 1:
                    this.Arg1 = (T1) value;
                    break;
                case 2:
                    this.Arg2 = (T2) value;
                    break;
                case 3:
                    this.Arg3 = (T3) value;
                    break;
                case 4:
                    this.Arg4 = (T4) value;
                    break;
                case 5:
                    this.Arg5 = (T5) value;
                    break;
                case 6:
                    this.Arg6 = (T6) value;
                    break;
                case 7:
                    // The last case; writing position 8 or above throws and leaves every field
                    // unchanged.
                    this.Arg7 = (T7) value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }
    }
}
