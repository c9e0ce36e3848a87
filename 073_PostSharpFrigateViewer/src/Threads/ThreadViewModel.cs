/*
 * Wraps a recorded thread for display, exposing its name, managed ID and attribute flags as text.
 * Attributes lists the Background, MTA and STA flags that are set, in that order, joined by
 * commas.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Threads
{
    public class ThreadViewModel
    {
        public ThreadModel Thread { get; }

        public ThreadViewModel( ThreadModel thread )
        {
            this.Thread = thread;
        }

        public string Name => this.Thread.Name.ToString();

        public int ManagedThreadId => this.Thread.ManagedThreadId;

        /// <summary>
        /// For example, Background plus STA gives "Background, STA". When none of the three flags
        /// is set, the result is null rather than an empty string.
        /// </summary>
        public string Attributes
        {
            get
            {
                string result = null;

                if ((this.Thread.ThreadAttributes & ThreadAttributes.Background) != 0)
                {
                    Append( ref result, "Background" );
                }

                if ((this.Thread.ThreadAttributes & ThreadAttributes.MTA) != 0)
                {
                    Append( ref result, "MTA" );
                }

                if ((this.Thread.ThreadAttributes & ThreadAttributes.STA) != 0)
                {
                    Append( ref result, "STA" );
                }

                return result;
            }
        }

        /// <summary>
        /// The first part is stored without a separator, and each later part is added after ", ".
        /// </summary>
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
