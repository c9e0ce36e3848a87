/*
 * A diagnostic record whose properties can only be set inside the assembly. It is marked
 * Serializable and renders as compiler-style text, "file(line,col-line,col): severity id: text",
 * leaving out location parts that are zero or empty.
 */
using System;

namespace PostSharp.Compiler.Client
{
	[Serializable]
	public sealed class ClientMessage
	{
		/// <summary>
		/// messageText must be non-empty; an empty string also raises ArgumentNullException.
		/// </summary>
		internal ClientMessage(ClientMessageSeverity severity, string messageId, string messageText, string helpLink, string source, string locationFile,
			int locationStartLine, int locationStartColumn, int locationEndLine, int locationEndColumn, string innerException)
		{
			if (string.IsNullOrEmpty(messageText))
				throw new ArgumentNullException(nameof(messageText));

			this.Source = source;
			this.Severity = severity;
			this.MessageId = messageId;
			this.LocationFile = locationFile;
			this.LocationStartLine = locationStartLine;
			this.LocationStartColumn = locationStartColumn;
			this.LocationEndLine = locationEndLine;
			this.LocationEndColumn = locationEndColumn;
			this.InnerException = innerException;
			this.HelpLink = helpLink;
			this.MessageText = messageText;
		}

		/// <summary>
		/// Skips the non-empty check, leaving every property at its default until internal setters
		/// fill it.
		/// </summary>
		internal ClientMessage()
		{
		}

		public ClientMessageSeverity Severity { get; internal set; }

		public string MessageId { get; internal set; }

		public string LocationFile { get; internal set; }

		public int LocationStartLine { get; internal set; }

		public int LocationStartColumn { get; internal set; }

		public int LocationEndLine { get; internal set; }

		public int LocationEndColumn { get; internal set; }

		public string InnerException { get; internal set; }

		public string Source { get; internal set; }

		public string MessageText { get; internal set; }

		public string HelpLink { get; internal set; }

		public string ToString(string prefix)
		{
			string format;
			if (this.LocationEndColumn != 0)
				format = "{0}({1},{2}-{3},{4}): {5} {6}: {7}";
			else if (this.LocationEndLine != 0 && this.LocationStartColumn == 0)
				format = "{0}({1}-{3}): {5} {6}: {7}";
			else if (this.LocationStartColumn != 0)
				format = "{0}({1},{2}): {5} {6}: {7}";
			else if (this.LocationStartLine != 0)
				format = "{0}({1}): {5} {6}: {7}";
			else if (!string.IsNullOrEmpty(this.LocationFile))
				format = "{0}: {5} {6}: {7}";
			else
				format = "{5} {6}: {7}";

            // ImportantInfo prints as "message"; every other severity prints its enum name in
            // lower case.
            var severityName = this.Severity == ClientMessageSeverity.ImportantInfo ? "message" : this.Severity.ToString().ToLowerInvariant();

			return string.Format(format, this.LocationFile, this.LocationStartLine, this.LocationStartColumn, this.LocationEndLine, this.LocationEndColumn,
                severityName, this.MessageId, prefix+this.MessageText);
		}

		public override string ToString()
		{
			return this.ToString("");
		}
	}
}
