/*
 * Builds a text record and hands it to the event source rather than to a text sink. BeginRecord
 * stores the level, category and member name, and Write later passes them with the built text, as
 * the parameters string, to PostSharpEventSource.Log.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    public class EventSourceRecordBuilder : TextRecordBuilder
    {
        private LogLevel level;
        private LoggingCategory category;
        private string memberName;
        protected override void Write( string message )
        {
            var exceptionType = Exception?.GetType().Name;

            PostSharpEventSource.Log( level, RecordKind, category.TypeFullName, memberName, message, exceptionType );
        }

        public override void BeginRecord( ThreadLoggingContext context, ref LogRecordInfo logRecordInfo, ref LogMemberInfo logMemberInfo )
        {
            base.BeginRecord( context, ref logRecordInfo, ref logMemberInfo );

            this.level = logRecordInfo.Options.Level;
            this.category = logMemberInfo.Category;
            this.memberName = logMemberInfo.MemberName;

            // Value records start with "from ", so the event text reads "is changing from ...";
            // every other record opens a parenthesis for the argument list.
            if ( RecordKind == LogRecordKind.Value )
            {
                StringBuilder.Append( "from " );
            }
            else
            {
                StringBuilder.Append( '(' );
            }
        }

        public override void EmitRecord( bool release )
        {
            // Value records skip the epilogue and the exception details.
            if ( RecordKind == LogRecordKind.Value )
            {
                Write( GetString() );
            }
            else
            {
                AppendEpilogue();
                AppendExceptionDetails();
                Write( GetString() );
            }

            if ( release )
            {
                Release();
            }
        }
    }
}
