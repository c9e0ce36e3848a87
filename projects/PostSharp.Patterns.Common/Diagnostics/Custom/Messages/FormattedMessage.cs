/*
 * Turns a logging message into calls on an ICustomLogRecordBuilder. The message structs hold a
 * text plus either zero to four typed arguments or an object array, and their IMessage.Write hands
 * both to FormattingStringWriter.Write. That writer opens an item and walks the text once. It
 * sends each run of literal characters through WriteCustomString and, at each {name} placeholder,
 * calls back into the message's WriteArgument with the next argument position and the placeholder
 * name, then closes the item. Placeholders bind to arguments strictly by position, and the text
 * must hold exactly as many placeholders as there are arguments. FormattedMessageBuilder is how
 * callers create these messages, since every message constructor is internal.
 */
using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom.Messages
{
    /// <summary>
    /// Writes the arguments of a formatted message, by index.
    /// </summary>
    internal interface IFormattedMessageArguments
    {
        /// <summary>
        /// Number of placeholders the formatting string must contain; FormattingStringWriter.Write
        /// checks the text against it in both directions.
        /// </summary>
        int ArgumentCount { get; }

        /// <summary>
        /// Writes the argument at a zero-based position, in placeholder order; name is the text
        /// between the braces and does not select the argument. The writer keeps index below
        /// ArgumentCount before calling.
        /// </summary>
        void WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name );
    }

    /// <summary>
    /// Writes a formatting string whose placeholders (<c>{name}</c>) stand for the arguments, in order; <c>{{</c> and
    /// <c>}}</c> stand for braces.
    /// </summary>
    internal static class FormattingStringWriter
    {
        /// <summary>
        /// The struct constraint and the ref parameter let WriteArgument run on the caller's struct
        /// without boxing it; arguments is only read here. When text is null the item is opened and
        /// closed with nothing in between and the placeholder count is not checked, so a null text
        /// with arguments does not throw.
        /// </summary>
        public static void Write<TArguments>( ICustomLogRecordBuilder builder, CustomLogRecordItem item, string text, ref TArguments arguments )
            where TArguments : struct, IFormattedMessageArguments
        {
            // The item is announced with the argument count before any of its text is written.
            builder.BeginWriteItem( item, new CustomLogRecordTextOptions( arguments.ArgumentCount ) );

            if ( text != null )
            {
                // Counts the placeholders seen so far, which is also the position of the next
                // argument to write.
                var argumentIndex = 0;
                var literalStart = 0;
                // Holds the literal characters after unescaping. It never needs more than
                // text.Length slots, because each stored character consumes at least one character
                // of text and an escaped brace consumes two.
                var literal = new char[text.Length];
                var literalLength = 0;

                // Sends the pending literal run, then moves literalStart past it, so each run
                // keeps its own slice of the buffer and a span already handed to the builder is
                // never overwritten by later characters. Does nothing when no literal is pending,
                // so two adjacent placeholders produce no empty string.
                void FlushLiteral()
                {
                    if ( literalLength > 0 )
                    {
                        builder.WriteCustomString( new CharSpan( literal, literalStart, literalLength ) );
                        literalStart += literalLength;
                        literalLength = 0;
                    }
                }

                for ( var i = 0; i < text.Length; i++ )
                {
                    var c = text[i];

                    // A doubled brace, either {{ or }}, stands for one brace: store one and skip
                    // the second character. A lone } falls through to the final branch and is kept
                    // as a literal.
                    if ( ( c == '{' || c == '}' ) && i + 1 < text.Length && text[i + 1] == c )
                    {
                        literal[literalStart + literalLength++] = c;
                        i++;
                    }
                    else if ( c == '{' )
                    {
                        // The placeholder name runs up to the first closing brace, so a { inside
                        // it is taken as part of the name and {} yields an empty name.
                        var end = text.IndexOf( '}', i + 1 );

                        if ( end < 0 )
                        {
                            throw new InvalidFormattingStringException( $"The formatting string \"{text}\" has an unclosed placeholder." );
                        }

                        // Checked before anything of the placeholder is written, so a message
                        // without arguments rejects any {name} here and its WriteArgument is never
                        // reached.
                        if ( argumentIndex >= arguments.ArgumentCount )
                        {
                            throw new InvalidFormattingStringException( $"The formatting string \"{text}\" has more placeholders than arguments." );
                        }

                        // Pending literal text goes out first so the output keeps the order of the
                        // formatting string.
                        FlushLiteral();
                        // Example: for "Saved {id} in {ms}", the first placeholder writes argument
                        // 0 under the name "id", the literal " in " is flushed next, and the
                        // second placeholder writes argument 1 under "ms".
                        arguments.WriteArgument( builder, argumentIndex, new CharSpan( text, i + 1, end - i - 1 ) );
                        argumentIndex++;
                        // Jumps to the closing brace; the loop's increment then resumes just after
                        // it.
                        i = end;
                    }
                    else
                    {
                        literal[literalStart + literalLength++] = c;
                    }
                }

                // Writes any literal after the last placeholder, such as the trailing " done" of
                // "{a} done".
                FlushLiteral();

                // Unlike the two checks inside the loop, this one runs only after the whole text
                // has already been written to the builder.
                if ( argumentIndex != arguments.ArgumentCount )
                {
                    throw new InvalidFormattingStringException( $"The formatting string \"{text}\" has fewer placeholders than arguments." );
                }
            }

            builder.EndWriteItem( item );
        }
    }

    /// <summary>
    /// A message made of a text without parameters.
    /// </summary>
    public readonly struct FormattedMessage : IMessage, IFormattedMessageArguments
    {
        internal FormattedMessage( string text )
        {
            this.Text = text;
        }

        public string Text { get; }

        /// <summary>
        /// With no arguments, any placeholder is rejected by the writer, while escaped braces are
        /// still unescaped in the output.
        /// </summary>
        int IFormattedMessageArguments.ArgumentCount => 0;

        /// <summary>
        /// Not reached from Write, since the writer stops at the first placeholder when
        /// ArgumentCount is 0.
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name ) => throw new ArgumentOutOfRangeException( nameof(index) );

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            // Inside a readonly struct, this is a read-only reference and cannot be passed by ref,
            // so the writer gets a local copy instead.
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.Text, ref self );
        }

        /// <summary>
        /// Returns the raw text, with doubled braces left as they are.
        /// </summary>
        public override string ToString() => this.Text;
    }

    /// <summary>
    /// A message made of a formatting string and an array of arguments.
    /// </summary>
    public readonly struct FormattedMessageArray : IMessage, IFormattedMessageArguments
    {
        /// <summary>
        /// Kept as the caller's array, not copied, so later changes to its elements show up in what
        /// Write produces.
        /// </summary>
        private readonly object[] arguments;

        internal FormattedMessageArray( string formattingString, object[] arguments )
        {
            this.FormattingString = formattingString;
            // A null array counts as no arguments, so the formatting string must then contain no
            // placeholders.
            this.arguments = arguments ?? Array.Empty<object>();
        }

        public string FormattingString { get; }

        int IFormattedMessageArguments.ArgumentCount => this.arguments.Length;

        /// <summary>
        /// index is below the array length here because the writer checks it against ArgumentCount
        /// first.
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name )
            => builder.WriteCustomParameter( index, name, this.arguments[index], CustomLogParameterOptions.FormattedStringParameter );

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.FormattingString, ref self );
        }

        public override string ToString() => this.FormattingString;
    }

    /// <summary>
    /// A message made of a formatting string and 1 argument(s).
    /// </summary>
    public readonly struct FormattedMessage<T1> : IMessage, IFormattedMessageArguments
    {
        private readonly T1 arg1;

        internal FormattedMessage( string formattingString, T1 arg1 )
        {
            this.FormattingString = formattingString;
            this.arg1 = arg1;
        }

        public string FormattingString { get; }

        int IFormattedMessageArguments.ArgumentCount => 1;

        /// <summary>
        /// Maps position 0 to arg1, which reaches the builder with its static type T1 rather than
        /// through an object array.
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name )
        {
            switch ( index )
            {
                case 0:
                    builder.WriteCustomParameter( index, name, this.arg1, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.FormattingString, ref self );
        }

        public override string ToString() => this.FormattingString;
    }

    /// <summary>
    /// A message made of a formatting string and 2 argument(s).
    /// </summary>
    public readonly struct FormattedMessage<T1, T2> : IMessage, IFormattedMessageArguments
    {
        private readonly T1 arg1;
        private readonly T2 arg2;

        internal FormattedMessage( string formattingString, T1 arg1, T2 arg2 )
        {
            this.FormattingString = formattingString;
            this.arg1 = arg1;
            this.arg2 = arg2;
        }

        public string FormattingString { get; }

        int IFormattedMessageArguments.ArgumentCount => 2;

        /// <summary>
        /// Positions 0 and 1 map to arg1 and arg2 whatever the placeholder names are:
        /// Formatted("{b} then {a}", 1, 2) writes 1 under the name "b" and 2 under "a".
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name )
        {
            switch ( index )
            {
                case 0:
                    builder.WriteCustomParameter( index, name, this.arg1, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 1:
                    builder.WriteCustomParameter( index, name, this.arg2, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.FormattingString, ref self );
        }

        public override string ToString() => this.FormattingString;
    }

    /// <summary>
    /// A message made of a formatting string and 3 argument(s).
    /// </summary>
    public readonly struct FormattedMessage<T1, T2, T3> : IMessage, IFormattedMessageArguments
    {
        private readonly T1 arg1;
        private readonly T2 arg2;
        private readonly T3 arg3;

        internal FormattedMessage( string formattingString, T1 arg1, T2 arg2, T3 arg3 )
        {
            this.FormattingString = formattingString;
            this.arg1 = arg1;
            this.arg2 = arg2;
            this.arg3 = arg3;
        }

        public string FormattingString { get; }

        int IFormattedMessageArguments.ArgumentCount => 3;

        /// <summary>
        /// Position n selects the (n+1)th field; any position from 3 up throws, which the writer's
        /// count check keeps from happening.
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name )
        {
            switch ( index )
            {
                case 0:
                    builder.WriteCustomParameter( index, name, this.arg1, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 1:
                    builder.WriteCustomParameter( index, name, this.arg2, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 2:
                    builder.WriteCustomParameter( index, name, this.arg3, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.FormattingString, ref self );
        }

        public override string ToString() => this.FormattingString;
    }

    /// <summary>
    /// A message made of a formatting string and 4 argument(s).
    /// </summary>
    public readonly struct FormattedMessage<T1, T2, T3, T4> : IMessage, IFormattedMessageArguments
    {
        private readonly T1 arg1;
        private readonly T2 arg2;
        private readonly T3 arg3;
        private readonly T4 arg4;

        internal FormattedMessage( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4 )
        {
            this.FormattingString = formattingString;
            this.arg1 = arg1;
            this.arg2 = arg2;
            this.arg3 = arg3;
            this.arg4 = arg4;
        }

        public string FormattingString { get; }

        int IFormattedMessageArguments.ArgumentCount => 4;

        /// <summary>
        /// Same positional mapping for four fields, positions 0 to 3.
        /// </summary>
        void IFormattedMessageArguments.WriteArgument( ICustomLogRecordBuilder builder, int index, in CharSpan name )
        {
            switch ( index )
            {
                case 0:
                    builder.WriteCustomParameter( index, name, this.arg1, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 1:
                    builder.WriteCustomParameter( index, name, this.arg2, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 2:
                    builder.WriteCustomParameter( index, name, this.arg3, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                case 3:
                    builder.WriteCustomParameter( index, name, this.arg4, CustomLogParameterOptions.FormattedStringParameter );
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(index) );
            }
        }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            var self = this;
            FormattingStringWriter.Write( builder, kind, this.FormattingString, ref self );
        }

        public override string ToString() => this.FormattingString;
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    using PostSharp.Patterns.Diagnostics.Custom.Messages;

    /// <summary>
    /// Creates messages made of a formatting string whose placeholders (<c>{name}</c>) stand for the arguments.
    /// </summary>
    public static class FormattedMessageBuilder
    {
        /// <summary>
        /// Each overload wraps its arguments in the matching struct with no checks; the formatting
        /// string is validated only when the message is written.
        /// </summary>
        public static FormattedMessage Formatted( string text ) => new FormattedMessage( text );

        /// <summary>
        /// An object[] argument binds here rather than to Formatted&lt;T1&gt;, since C# prefers the
        /// non-generic overload on an exact tie, so its elements become separate arguments.
        /// </summary>
        public static FormattedMessageArray Formatted( string formattingString, object[] arguments ) => new FormattedMessageArray( formattingString, arguments );

        public static FormattedMessage<T1> Formatted<T1>( string formattingString, T1 arg1 )
            => new FormattedMessage<T1>( formattingString, arg1 );

        public static FormattedMessage<T1, T2> Formatted<T1, T2>( string formattingString, T1 arg1, T2 arg2 )
            => new FormattedMessage<T1, T2>( formattingString, arg1, arg2 );

        public static FormattedMessage<T1, T2, T3> Formatted<T1, T2, T3>( string formattingString, T1 arg1, T2 arg2, T3 arg3 )
            => new FormattedMessage<T1, T2, T3>( formattingString, arg1, arg2, arg3 );

        /// <summary>
        /// Four typed arguments is the largest count offered; longer lists go through the object[]
        /// overload.
        /// </summary>
        public static FormattedMessage<T1, T2, T3, T4> Formatted<T1, T2, T3, T4>( string formattingString, T1 arg1, T2 arg2, T3 arg3, T4 arg4 )
            => new FormattedMessage<T1, T2, T3, T4>( formattingString, arg1, arg2, arg3, arg4 );
    }
}
