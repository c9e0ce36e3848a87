/*
 * Describes an assistant entry at a source position that offers a code fix for a set of diagnostic
 * ids. Only the group, text, file path and start position are passed on to the base item.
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
    public class CodeFixAssistantItem : AssistantItem
    {
        private readonly ImmutableArray<string> diagnosticIds;

        public ImmutableArray<string> DiagnosticIds
        {
            get { return this.diagnosticIds; }
        }

        public CodeFixAssistantItem(
            string groupId,
            string title,
            string icon,
            string message,
            string details,
            string filePath,
            int startPosition,
            int startLine,
            int startColumn,
            int length,
            ImmutableArray<string> diagnosticIds)
            : base(groupId, title, icon, message, details, filePath, startPosition)
        {
            // The array is stored as given with no check, so a default ImmutableArray passed in
            // keeps IsDefault true and throws when enumerated.
            this.diagnosticIds = diagnosticIds;
        }
    }
}
