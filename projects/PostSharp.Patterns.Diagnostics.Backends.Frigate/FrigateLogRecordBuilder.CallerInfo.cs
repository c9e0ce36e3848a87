// The method of 113's FrigateLogRecordBuilder (partial) that its BeginRecord and BeginCustomRecord call and no part
// holds: it writes where the record comes from into the activity record.
namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal partial class FrigateLogRecordBuilder
    {
        /// <summary>
        /// Writes the type, member and source position of the record into its activity, unless they are known already.
        /// </summary>
        private unsafe void SetCallerInfo()
        {
            var activity = this.context.Activity.Value;

            if ( !activity->SourceInfo.TypeName.IsNull )
            {
                return;
            }

            if ( this.SourceType != null )
            {
                activity->SourceInfo.TypeName = this.threadContext.WriteString( this.SourceType.FullName );
            }

            if ( this.MemberName != null )
            {
                activity->SourceInfo.MethodName = this.threadContext.WriteString( this.MemberName );
            }

            if ( !this.SourceLineInfo.IsNull )
            {
                activity->SourceInfo.SourceUri = this.threadContext.WriteString( this.SourceLineInfo.File );
                activity->SourceInfo.LineNumber = (short) this.SourceLineInfo.Line;
                activity->SourceInfo.ColumnNumber = (short) this.SourceLineInfo.Column;
            }
        }
    }
}
