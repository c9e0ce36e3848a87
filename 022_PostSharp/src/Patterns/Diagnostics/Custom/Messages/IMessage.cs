/*
 * A message writes itself as the given item of a log record builder.
 */
namespace PostSharp.Patterns.Diagnostics.Custom.Messages
{
    public interface IMessage
    {
        void Write( ICustomLogRecordBuilder builder, CustomLogRecordItem kind );
    }



}
