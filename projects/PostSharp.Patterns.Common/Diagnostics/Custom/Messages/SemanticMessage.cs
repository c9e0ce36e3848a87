/*
 * Builds messages that carry a message name and up to four named parameters, and writes them to an
 * ICustomLogRecordBuilder without parsing any text. Each struct's IMessage.Write opens an item
 * whose text options hold the parameter count and the message name. It then writes each parameter
 * in declaration order at positions 0 upward, with its stored name and its typed value, and closes
 * the item. The structs are immutable and their constructors internal, so SemanticMessageBuilder
 * is where callers create them. Its overloads take each parameter either as a separate name and
 * value or as a (Name, Value) tuple.
 */
using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom.Messages
{
    /// <summary>
    /// A message made of a name without parameters, for backends that keep the structure of records.
    /// </summary>
    public readonly struct SemanticMessage : IMessage
    {
        internal SemanticMessage( string messageName )
        {
            this.MessageName = messageName;
        }

        public string MessageName { get; }

        /// <summary>
        /// No parameters follow, so the item carries only the name given in the text options.
        /// </summary>
        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            builder.BeginWriteItem( kind, new CustomLogRecordTextOptions( 0, this.MessageName ) );
            builder.EndWriteItem( kind );
        }

        /// <summary>
        /// Gives the name only; no parameter names or values appear.
        /// </summary>
        public override string ToString() => this.MessageName;
    }

    /// <summary>
    /// A message made of a name and 1 named parameter(s), for backends that keep the structure of records.
    /// </summary>
    public readonly struct SemanticMessage<T1> : IMessage
    {
        /// <summary>
        /// Name under which value1 is written; it is stored as a string and wrapped in a CharSpan
        /// only when the message is written.
        /// </summary>
        private readonly string name1;
        private readonly T1 value1;

        internal SemanticMessage( string messageName, string name1, T1 value1 )
        {
            this.MessageName = messageName;
            this.name1 = name1;
            this.value1 = value1;
        }

        public string MessageName { get; }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            builder.BeginWriteItem( kind, new CustomLogRecordTextOptions( 1, this.MessageName ) );
            // The count given to BeginWriteItem equals the number of WriteCustomParameter calls
            // that follow, here one at position 0.
            builder.WriteCustomParameter( 0, new CharSpan( this.name1 ), this.value1, CustomLogParameterOptions.SemanticParameter );
            builder.EndWriteItem( kind );
        }

        public override string ToString() => this.MessageName;
    }

    /// <summary>
    /// A message made of a name and 2 named parameter(s), for backends that keep the structure of records.
    /// </summary>
    public readonly struct SemanticMessage<T1, T2> : IMessage
    {
        /// <summary>
        /// Names and values are held in pairs, one pair per parameter, in the order they were
        /// passed to the constructor.
        /// </summary>
        private readonly string name1;
        private readonly T1 value1;
        private readonly string name2;
        private readonly T2 value2;

        internal SemanticMessage( string messageName, string name1, T1 value1, string name2, T2 value2 )
        {
            this.MessageName = messageName;
            this.name1 = name1;
            this.value1 = value1;
            this.name2 = name2;
            this.value2 = value2;
        }

        public string MessageName { get; }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            builder.BeginWriteItem( kind, new CustomLogRecordTextOptions( 2, this.MessageName ) );
            // Parameters go out in constructor order, so position 0 is always name1 with value1
            // and position 1 is name2 with value2.
            builder.WriteCustomParameter( 0, new CharSpan( this.name1 ), this.value1, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 1, new CharSpan( this.name2 ), this.value2, CustomLogParameterOptions.SemanticParameter );
            builder.EndWriteItem( kind );
        }

        public override string ToString() => this.MessageName;
    }

    /// <summary>
    /// A message made of a name and 3 named parameter(s), for backends that keep the structure of records.
    /// </summary>
    public readonly struct SemanticMessage<T1, T2, T3> : IMessage
    {
        private readonly string name1;
        private readonly T1 value1;
        private readonly string name2;
        private readonly T2 value2;
        private readonly string name3;
        private readonly T3 value3;

        internal SemanticMessage( string messageName, string name1, T1 value1, string name2, T2 value2, string name3, T3 value3 )
        {
            this.MessageName = messageName;
            this.name1 = name1;
            this.value1 = value1;
            this.name2 = name2;
            this.value2 = value2;
            this.name3 = name3;
            this.value3 = value3;
        }

        public string MessageName { get; }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            // Example: Semantic("Load", "id", 7, "count", 3, "ms", 12) opens an item named "Load"
            // with count 3, then writes id = 7 at position 0, count = 3 at 1 and ms = 12 at 2.
            builder.BeginWriteItem( kind, new CustomLogRecordTextOptions( 3, this.MessageName ) );
            builder.WriteCustomParameter( 0, new CharSpan( this.name1 ), this.value1, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 1, new CharSpan( this.name2 ), this.value2, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 2, new CharSpan( this.name3 ), this.value3, CustomLogParameterOptions.SemanticParameter );
            builder.EndWriteItem( kind );
        }

        public override string ToString() => this.MessageName;
    }

    /// <summary>
    /// A message made of a name and 4 named parameter(s), for backends that keep the structure of records.
    /// </summary>
    public readonly struct SemanticMessage<T1, T2, T3, T4> : IMessage
    {
        private readonly string name1;
        private readonly T1 value1;
        private readonly string name2;
        private readonly T2 value2;
        private readonly string name3;
        private readonly T3 value3;
        private readonly string name4;
        private readonly T4 value4;

        /// <summary>
        /// No check relates the names to each other: duplicate or null names are stored as given.
        /// </summary>
        internal SemanticMessage( string messageName, string name1, T1 value1, string name2, T2 value2, string name3, T3 value3, string name4, T4 value4 )
        {
            this.MessageName = messageName;
            this.name1 = name1;
            this.value1 = value1;
            this.name2 = name2;
            this.value2 = value2;
            this.name3 = name3;
            this.value3 = value3;
            this.name4 = name4;
            this.value4 = value4;
        }

        public string MessageName { get; }

        void IMessage.Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind )
        {
            builder.BeginWriteItem( kind, new CustomLogRecordTextOptions( 4, this.MessageName ) );
            builder.WriteCustomParameter( 0, new CharSpan( this.name1 ), this.value1, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 1, new CharSpan( this.name2 ), this.value2, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 2, new CharSpan( this.name3 ), this.value3, CustomLogParameterOptions.SemanticParameter );
            builder.WriteCustomParameter( 3, new CharSpan( this.name4 ), this.value4, CustomLogParameterOptions.SemanticParameter );
            builder.EndWriteItem( kind );
        }

        public override string ToString() => this.MessageName;
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    using PostSharp.Patterns.Diagnostics.Custom.Messages;

    /// <summary>
    /// Creates messages made of a name and named parameters.
    /// </summary>
    public static class SemanticMessageBuilder
    {
        /// <summary>
        /// Each overload copies its names and values into a new message struct; nothing is written
        /// or checked until the message's Write runs.
        /// </summary>
        public static SemanticMessage Semantic( string messageName ) => new SemanticMessage( messageName );

        public static SemanticMessage<T1> Semantic<T1>( string messageName, string name1, T1 value1 )
            => new SemanticMessage<T1>( messageName, name1, value1 );

        /// <summary>
        /// Tuple form: parameter1 is passed by in reference and only its Name and Value fields are
        /// read, so Semantic("Load", ("id", 7)) builds the same message as Semantic("Load", "id",
        /// 7).
        /// </summary>
        public static SemanticMessage<T1> Semantic<T1>( string messageName, in (string Name, T1 Value) parameter1 )
            => new SemanticMessage<T1>( messageName, parameter1.Name, parameter1.Value );

        /// <summary>
        /// Overloads come in pairs for each parameter count, one with separate name and value
        /// arguments and one with tuples; both build the same struct.
        /// </summary>
        public static SemanticMessage<T1, T2> Semantic<T1, T2>( string messageName, string name1, T1 value1, string name2, T2 value2 )
            => new SemanticMessage<T1, T2>( messageName, name1, value1, name2, value2 );

        public static SemanticMessage<T1, T2> Semantic<T1, T2>( string messageName, in (string Name, T1 Value) parameter1, in (string Name, T2 Value) parameter2 )
            => new SemanticMessage<T1, T2>( messageName, parameter1.Name, parameter1.Value, parameter2.Name, parameter2.Value );

        public static SemanticMessage<T1, T2, T3> Semantic<T1, T2, T3>( string messageName, string name1, T1 value1, string name2, T2 value2, string name3, T3 value3 )
            => new SemanticMessage<T1, T2, T3>( messageName, name1, value1, name2, value2, name3, value3 );

        public static SemanticMessage<T1, T2, T3> Semantic<T1, T2, T3>( string messageName, in (string Name, T1 Value) parameter1, in (string Name, T2 Value) parameter2, in (string Name, T3 Value) parameter3 )
            => new SemanticMessage<T1, T2, T3>( messageName, parameter1.Name, parameter1.Value, parameter2.Name, parameter2.Value, parameter3.Name, parameter3.Value );

        public static SemanticMessage<T1, T2, T3, T4> Semantic<T1, T2, T3, T4>( string messageName, string name1, T1 value1, string name2, T2 value2, string name3, T3 value3, string name4, T4 value4 )
            => new SemanticMessage<T1, T2, T3, T4>( messageName, name1, value1, name2, value2, name3, value3, name4, value4 );

        /// <summary>
        /// Four parameters is the largest count offered.
        /// </summary>
        public static SemanticMessage<T1, T2, T3, T4> Semantic<T1, T2, T3, T4>( string messageName, in (string Name, T1 Value) parameter1, in (string Name, T2 Value) parameter2, in (string Name, T3 Value) parameter3, in (string Name, T4 Value) parameter4 )
            => new SemanticMessage<T1, T2, T3, T4>( messageName, parameter1.Name, parameter1.Value, parameter2.Name, parameter2.Value, parameter3.Name, parameter3.Value, parameter4.Name, parameter4.Value );
    }
}
