/*
 * Defines an immutable assistant entry that carries a hyperlink's display text and address. It is
 * built through the base constructor that takes only an id, title and description, so it has no
 * file location.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace PostSharp.VisualStudio.Services.Assistant
{
    [Immutable]
    public class OtherAssistantItem : AssistantItem 
    {
        public string HyperlinkText { get; private set; }

        public string HyperlinkAddress { get; private set; }

        /// <summary>
        /// Both hyperlink values are stored as given, and null is not rejected.
        /// </summary>
        public OtherAssistantItem(string id, string title, string description, string hyperlinkText, string hyperlinkAddress )
            : base(id, title, description)
        {
            this.HyperlinkText = hyperlinkText;
            this.HyperlinkAddress = hyperlinkAddress;
        }
    }
}
