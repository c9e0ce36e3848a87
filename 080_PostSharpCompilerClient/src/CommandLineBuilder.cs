using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.Compiler.Client
{
	/// <summary>
	/// Utility class that makes it easier to build up command-line arguments.
	/// </summary>
	internal sealed class CommandLineBuilder
	{

		/// <summary>
		/// Contains the actual argument list.
		/// </summary>
		private readonly List<string> arguments = new List<string>();

		/// <summary>
		/// Regular expression used for detecting whether a command line argument needs quoting.
		/// Any argument that contains a character outside of this set is regarded as needing quotes.
		/// </summary>
		private static readonly Regex allowedUnquoted = new Regex(@"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase);

		/// <summary>
		/// Adds an argument into the command line. Arguments that need it
		/// are put in quotes when the command line is output.
		/// </summary>
		public void Append(string argument)
		{
			this.arguments.Add(argument);
		}

		/// <summary>
		/// Adds a switch into the command line, using string.Format for composing the switch.
		/// </summary>
		public void Append(string format, params object[] arguments)
		{
			// The formatted result is stored as one argument, and ToString decides on quoting for
			// it as a whole.
			this.Append(string.Format(format, arguments));
		}

		/// <summary>
		/// Append multiple arguments.
		/// </summary>
		public void Append( IEnumerable<string> arguments )
		{
			foreach (var arg in arguments)
				this.Append(arg);
		}

		/// <summary>
		/// Outputs the arguments that have been added, in the order they were added,
		/// with a space between each argument.
		/// </summary>
		public override string ToString()
		{
			return this.ToString(" ", true);
		}

		/// <summary>
		/// Outputs the arguments that have been added, in the order they were added,
		/// also putting quotes around file paths, and allowing choice of separator.
		/// </summary>
		/// <param name="separator">Character(s) used to separate each switch. Commonly either a ' ' or a '\n'.</param>
		/// <param name="useQuotes">If true puts quotes around any arguments, such as file names, that contain spaces.</param>
		public string ToString(string separator = " ", bool useQuotes = true)
		{
			var stringBuilder = new StringBuilder();

			foreach (string argument in this.arguments)
			{
				// The separator goes only between arguments, so there is no leading or trailing
				// one, and no arguments give an empty string.
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(separator);
				}

				// Anything outside letters, digits and \ / : . _ + - = is quoted, e.g. "my dir"
				// becomes "\"my dir\"" while C:\tools stays bare. An empty argument matches and is
				// emitted as nothing.
				bool useQuotesForThisArgument = useQuotes && !allowedUnquoted.IsMatch(argument);

				if (useQuotesForThisArgument)
				{
					stringBuilder.Append('"');
				}

				stringBuilder.Append(argument);

				if (useQuotesForThisArgument && argument.EndsWith(@"\", System.StringComparison.Ordinal))
				{
					/* if we end in a backslash we append a space so that the
					 * closing quote is not escaped by it. */
					stringBuilder.Append(' ');
				}

				if (useQuotesForThisArgument)
				{
					stringBuilder.Append('"');
				}
			}

			return stringBuilder.ToString();
		}


		/// <summary>
		/// Outputs the commandline switches that have been added.
		/// </summary>
		public string[] ToArray()
		{
			// Returns the arguments as added, without any quoting.
			return this.arguments.ToArray();
		}
	}
}
