/*
 * Maps languages to adapters for the C# project system, and pulls names out of C# declaration
 * headers. The factory looks up an adapter by language GUID. For a declaration, it finds the
 * project through the lazily created model service, reads the project's code-model language GUID
 * and looks that up, returning null at any miss. The parser splits a header string into tokens
 * that carry line and column, using a hand-written scanner that stops at a lone colon, a semicolon
 * or an opening brace. Each public Get method then picks one token from that list.
 */
namespace PostSharp.VisualStudio.Services.Language {
	[System.ComponentModel.Composition.ExportAttribute(typeof(ILanguageAdapterFactory))]
	[PostSharp.Patterns.Threading.ImmutableAttribute]
	internal class Vs11LanguageAdapterFactory : BaseLanguageAdapterFactory {
		/// <summary>
		/// Adapters keyed by language GUID; a GUID with no entry makes GetLanguageAdapter(Guid)
		/// return null.
		/// </summary>
		[PostSharp.Patterns.Model.ChildAttribute]
		private PostSharp.Patterns.Collections.AdvisableDictionary<System.Guid, BaseLanguageAdapter> languageAdapters;
		[PostSharp.Patterns.Model.ReferenceAttribute]
		private readonly ILanguageAdapter defaultLanguageAdapter;
		[PostSharp.Patterns.Model.ReferenceAttribute]
		private readonly System.Lazy<PostSharp.VisualStudio.Services.IModelService> modelService;
		private static readonly System.Collections.Immutable.ImmutableArray<string> supportedSourceCodeFileExtensions;
		private static readonly System.Collections.Immutable.ImmutableDictionary<string, string> supportedProjectFileExtensions;
		public override ILanguageAdapter DefaultLanguageAdapter { get {
			return defaultLanguageAdapter;
		} }
		public override ILanguageAdapter GetLanguageAdapter(System.Guid languageGuid) {
			BaseLanguageAdapter adapter;
			// On a miss TryGetValue leaves adapter null, so the warning is traced and null is
			// returned; callers must handle a null adapter.
			if (!languageAdapters.TryGetValue(languageGuid, out adapter)) {
				PostSharp.Settings.TraceUtility.TraceWarning("No adapter registered for language '{0}'.", new object[]{languageGuid});
			}
			return adapter;
		}
		public override ILanguageAdapter GetLanguageAdapter(PostSharp.VisualStudio.Model.Code.DeclarationInfo declaration) {
			// A declaration whose project cannot be found yields null without touching the code
			// model.
			EnvDTE.Project project = modelService.Value.FindProject(declaration);
			if (( project == null )) {
				return null;
			}
			ILanguageAdapter adapter = null;
			try {
				// CodeModel.Language is parsed as a GUID string; a COM failure while reading it is
				// reported and turned into a null result.
				adapter = GetLanguageAdapter(new System.Guid(project.CodeModel.Language));
			} catch (System.Runtime.InteropServices.COMException) {
				// Any exception raised while building the warning itself is swallowed, so the
				// method still returns null.
				try {
					PostSharp.Settings.TraceUtility.TraceWarning("Cannot get project.CodeModel.Language for '{0}'.", new object[]{new System.Guid(project.FullName)});
				} catch {
				}
				return null;
			}
			return adapter;
		}
		protected override System.Collections.Immutable.ImmutableDictionary<string, string> SupportedProjectFileExtensions { get {
			return supportedProjectFileExtensions;
		} }
		protected override System.Collections.Immutable.ImmutableArray<string> SupportedSourceCodeFileExtensions { get {
			return supportedSourceCodeFileExtensions;
		} }
		/// <summary>
		/// Only C# is listed: source files match the *.cs pattern, and .csproj project files map to
		/// the name C#.
		/// </summary>
		static Vs11LanguageAdapterFactory() {
			supportedSourceCodeFileExtensions = System.Collections.Immutable.ImmutableArray.Create("*.cs");
			supportedProjectFileExtensions = System.Collections.Immutable.ImmutableDictionary.ToImmutableDictionary(new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase){{ ".csproj", "C#" }});
		}
	}
}
namespace PostSharp.VisualStudio.Services.Language.CSharp {
	[PostSharp.Patterns.Threading.ImmutableAttribute]
	internal sealed class CSharpCodeParser : BaseCodeParser {
		/// <summary>
		/// Every character that can end a word; each one needs a case in the switch in Tokenize, or
		/// the default branch throws.
		/// </summary>
		private static readonly char[] tokenChars;
		private static readonly char[] endOfLineChars;
		private static readonly System.Text.RegularExpressions.Regex keywordRegex;
		private static System.Collections.Generic.List<TextToken> Tokenize(string text, int line, int column) {
			System.Collections.Generic.List<TextToken> tokens = new System.Collections.Generic.List<TextToken>(64);
			int start = 0;
			int position = 0;
			int currentLine = line;
			int currentColumn = column;
			bool inString = false;
			while (( position < text.Length )) {
				bool advanceColumn = true;
				// With no separator left, the text from start to the end becomes the final token.
				int index = text.IndexOfAny(tokenChars, position);
				if (( index < 0 )) {
					tokens.Add(new TextToken(text.Substring(start), currentLine, currentColumn));
					break;
				}
				char separator = text[index];
				int length = ( index - start );
				string word = text.Substring(start, length);
				bool split = false;
				int separatorLength = 0;
				int skip = 0;
				int nextColumn = currentColumn;
				int nextLine = currentLine;
				switch (separator) {
				case '\t':
				case '\r':
				case ' ':
					{
						// Whitespace inside a string literal does not split, so the words of the
						// literal stay in one token.
						if (( !inString )) {
							split = true;
							separatorLength = 0;
						}
						break;
					}

				// A newline splits even inside a string, and it sets the column to 1 on the next
				// line instead of advancing it.
				case '\n':
					{
						split = true;
						separatorLength = 0;
						nextLine++;
						nextColumn = 1;
						advanceColumn = false;
						break;
					}

				case '(':
				case ')':
				case '.':
				case '<':
				case '>':
				case '[':
				case ']':
					{
						// These punctuation marks each become a one-character token of their own.
						if (( !inString )) {
							split = true;
							separatorLength = 1;
						}
						break;
					}

				case ':':
					{
						// A double colon stays inside the word, so global::System is read as one
						// token up to the next separator. skip 1 moves position past the second
						// colon, while the column stays at the start of the word.
						if (( ( !inString && ( text.Length > ( index + 1 ) ) ) && ( text[( index + 1 )] == ':' ) )) {
							split = false;
							advanceColumn = false;
							separatorLength = 1;
							skip = 1;
						} else if (( !inString )) {
							split = true;
							skip = ( -1 );
						}
						break;
					}

				case ';':
				case '{':
					{
						// A semicolon or an opening brace also ends the header; skip -1 breaks the
						// loop after the pending word is added.
						if (( !inString )) {
							split = true;
							skip = ( -1 );
						}
						break;
					}

				case '/':
					{
						if (( !inString && ( text.Length > ( index + 1 ) ) )) {
							char next = text[( index + 1 )];
							if (( next == '*' )) {
								split = true;
								int commentEnd = text.IndexOf("*/", index);
								if (( commentEnd < 0 )) {
									skip = ( -1 );
								} else {
									skip = ( ( commentEnd - index ) + 1 );
								}
							} else {
								if (( next == '/' )) {
									split = true;
									// The search starts at position, and skip places the next
									// position on the \r or \n itself, so the newline case still
									// updates the line count.
									int lineEnd = text.IndexOfAny(endOfLineChars, position);
									if (( lineEnd < 0 )) {
										skip = ( -1 );
									} else {
										skip = ( ( lineEnd - index ) - 1 );
									}
								}
							}
						}
						break;
					}

				case '\"':
					{
						// Each quote flips the string state and is emitted as its own token.
						inString = ( !inString );
						split = true;
						separatorLength = 1;
						skip = 0;
						break;
					}

				case '\\':
					{
						// A backslash skips the character after it, so an escaped quote does not
						// end the string.
						skip = 1;
						break;
					}

				default:
					{
						// Unreachable while every entry in tokenChars has a case above.
						throw new System.ApplicationException();
					}
				}
				if (split) {
					if (( length > 0 )) {
						tokens.Add(new TextToken(word, currentLine, currentColumn));
						start = ( start + length );
					}
					if (( separatorLength > 0 )) {
						// The separator's column is the word's column plus the word's length.
						tokens.Add(new TextToken(new string(separator, separatorLength), currentLine, ( currentColumn + length )));
					}
					// Moves start past the word, the separator and any skipped characters; with
					// skip -1 it stays on the separator.
					start = ( start + ( skip + 1 ) );
				}
				if (( skip < 0 )) {
					break;
				}
				position = ( ( index + skip ) + 1 );
				if (advanceColumn) {
					// The column grows by the word, the separator and any skipped characters:
					// after int followed by a space at column 1, it becomes 5.
					currentColumn = ( currentColumn + ( ( length + skip ) + 1 ) );
				} else {
					// After a newline, the line and column come from the values set in the switch;
					// after ::, they stay unchanged.
					currentColumn = nextColumn;
					currentLine = nextLine;
				}
			}
			return tokens;
		}
		public override TextToken GetLastKeyword(string header, int line, int column) {
			System.Collections.Generic.List<TextToken> tokens = Tokenize(header, line, column);
			// Scans backwards, so the last whole-word token wins. For public int Count { that is
			// Count, because tokenizing stops at the brace.
			for (int i = ( tokens.Count - 1 ); ( i >= 0 ); i--) {
				if (keywordRegex.IsMatch(tokens[i].Text)) {
					return tokens[i];
				}
			}
			return null;
		}
		public override TextToken GetMethodName(string header, int line, int column) {
			System.Collections.Generic.List<TextToken> tokens = Tokenize(header, line, column);
			// The name is the token before the first opening parenthesis; an index below 1 means
			// there is no ( or that nothing precedes it.
			int index = tokens.FindIndex(token => token.Text == "(");
			if (( index < 1 )) {
				return null;
			}
			// For a generic method, the token before ( is >, so the search goes back from index-2
			// to the < and takes the token before it. In Foo < T > ( that is Foo at position 0.
			if (( tokens[( index - 1 )].Text == ">" )) {
				if (( index < 2 )) {
					return null;
				}
				index = tokens.FindLastIndex(( index - 2 ), token => token.Text == "<");
				if (( index < 1 )) {
					return null;
				}
			}
			return tokens[( index - 1 )];
		}
		public override TextToken GetPropertyName(string header, int line, int column) {
			// A property header ends at its name, so the last whole-word token is taken as the
			// name.
			return GetLastKeyword(header, line, column);
		}
		public override TextToken GetIndexerName(string header, int line, int column) {
			System.Collections.Generic.List<TextToken> tokens = Tokenize(header, line, column);
			// An indexer is found by its first this token.
			int index = tokens.FindIndex(token => token.Text == "this");
			if (( index != ( -1 ) )) {
				return tokens[index];
			}
			return null;
		}
		public override TextToken GetOperatorKeyword(string header, int line, int column) {
			// Returns the first operator token rather than the operator symbol that follows it.
			foreach (TextToken token in Tokenize(header, line, column)) {
				if (( token.Text == "operator" )) {
					return token;
				}
			}
			return null;
		}
		static CSharpCodeParser() {
			tokenChars = new char[]{'<', '>', '[', ']', '(', ')', ' ', '\t', '\r', '\n', '/', '\\', '\"', '{', ';', ':', '.'};
			endOfLineChars = new char[]{'\r', '\n'};
			// ^\w*$ matches only tokens made entirely of word characters, which leaves out
			// punctuation and quote tokens.
			keywordRegex = new System.Text.RegularExpressions.Regex("^\\w*$");
		}
	}
}
