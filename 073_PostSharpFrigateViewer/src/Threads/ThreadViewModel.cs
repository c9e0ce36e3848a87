using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Threads
{
    public class ThreadViewModel
    {
        private readonly unsafe ThreadRecord* threadRecord;

        public RecordAddress<ThreadRecord> ThreadAddress { get; }

        public unsafe ThreadViewModel( RecordAddress<ThreadRecord> threadAddress )
        {
            this.ThreadAddress = threadAddress;
            this.threadRecord = (ThreadRecord*) threadAddress.Record;
        }

        public string Name => this.ThreadAddress.GetName();

        public unsafe int ManagedThreadId => this.threadRecord->ManagedThreadId;

        public unsafe string Attributes
        {
            get
            {
                string result = null;

                if ((this.threadRecord->ThreadAttributes & ThreadAttributes.BACKGROUND) != 0)
                {
                    Append( ref result, "Background" );
                }

                if ((this.threadRecord->ThreadAttributes & ThreadAttributes.MTA) != 0)
                {
                    Append( ref result, "MTA" );
                }

                if ((this.threadRecord->ThreadAttributes & ThreadAttributes.STA) != 0)
                {
                    Append( ref result, "STA" );
                }

                return result;
            }
        }

        private static void Append( ref string result, string part )
        {
            if (string.IsNullOrEmpty( result ))
            {
                result = part;
            }
            else
            {
                result += ", " + part;
            }
        }
    }
}
