/*
 * Holds one balloon tip: a title and description fixed at construction, an optional click Url, a
 * timeout in milliseconds defaulting to 5000, and an icon.
 */
using System.Windows.Forms;
using PostSharp.Hosting;

namespace PostSharp.Hosting
{
    internal class NotifyIconBallonTip
    {
        public readonly string Title;
        public readonly string Description;

        public string Url;
        public int Timeout = 5000;
        public ToolTipIcon Icon = ToolTipIcon.None;

        public NotifyIconBallonTip(string title, string description)
        {
            Title = title;
            Description = description;
        }
    }
}
