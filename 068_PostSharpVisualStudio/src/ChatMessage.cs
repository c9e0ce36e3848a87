/*
 * Holds a chat message's text, category and optional sender, set only through the protected
 * constructor for derived types, with PostSharp's Aggregatable and Immutable aspects applied.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio
{
    [Aggregatable, Immutable]
    class ChatMessage
    {
        public string Sender { get; private set; }
        public string Text { get; private set; }
        public ChatMessageCategory Category { get; private set; }

        /// <summary>
        /// Sender stays null when the caller omits it.
        /// </summary>
        protected ChatMessage(string text, ChatMessageCategory category, string sender = null)
        {
            Text = text;
            Category = category;
            Sender = sender;
        }
    }
}
