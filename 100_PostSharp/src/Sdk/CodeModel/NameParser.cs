/*
 * Turns a textual type name such as "List`1[[System.Int32, mscorlib]][]" into an ITypeSignature
 * resolved against a module. The constructor splits the name into a queue of tokens, and
 * ParseTypeSignature then consumes that queue by recursive descent. Each call finds the base type
 * name, an optional assembly name and a list of modifiers; generic arguments are parsed by nested
 * calls on the same queue. After the loop, the base type is resolved through the module and the
 * modifiers are wrapped around it in the order they were read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>Parsing of IL signatures in attribute arguments</summary>
    internal class NameParser
    {
        /// <summary>
        /// The full input string; error messages repeat it.
        /// </summary>
        private readonly string name;
        private readonly ModuleDeclaration module;
        /// <summary>
        /// Filled once by Tokenize and drained by ParseTypeSignature, so each instance can parse
        /// its name only once.
        /// </summary>
        private Queue<Token> tokens;

        /// <summary>
        /// Tracks whether the parser is between the "[" that opens a generic argument list and its
        /// matching "]".
        /// </summary>
        private enum Context
        {
            None,
            GenericArgumentList,
        }

        /// <summary>
        /// The three static instances carry no data and are told apart by reference in the loop
        /// that applies modifiers.
        /// </summary>
        private class TypeSignatureModifier
        {
            public static readonly TypeSignatureModifier Array = new TypeSignatureModifier();

            public static readonly TypeSignatureModifier ManagedPointer = new TypeSignatureModifier();

            public static readonly TypeSignatureModifier NativePointer = new TypeSignatureModifier();
        }

        /// <summary>
        /// Collects the arguments of one generic argument list, in source order.
        /// </summary>
        private class GenericTypeInstanceModifier : TypeSignatureModifier
        {
            public readonly List<ITypeSignature> GenericArguments = new List<ITypeSignature>();
        }

        /// <summary>
        /// Dimensions is the array rank: 1 for "[*]", 2 for "[,]", 3 for "[,,]".
        /// </summary>
        private class MultiDimensionalArrayModifier : TypeSignatureModifier
        {
            public int Dimensions { get; }

            public MultiDimensionalArrayModifier(int dimensions)
            {
                this.Dimensions = dimensions;
            }
        }

        /// <summary>
        /// Tokenizing happens here, so a parse method can be called straight after construction.
        /// </summary>
        public NameParser(ModuleDeclaration module, string name)
        {
            this.module = module;
            this.name = name;
            Tokenize();
        }

        private static readonly char[] signatureChars = new char[] { '[', '*', '&' };

        /// <summary>
        /// Only a '[', '*' or '&amp;' after the first character counts, so a name that starts with
        /// one of them returns false.
        /// </summary>
        public static bool IsTypeSignature(string fullTypeName)
            => fullTypeName.IndexOfAny(signatureChars) > 0;

        public static bool RequiresParsing(string fullTypeName)
            => IsTypeSignature(fullTypeName);

        /// <summary>
        /// Cuts the name at the first '[', '*' or '&amp;' that is not at index 0, then removes
        /// escapes; "My\\,Type[]" becomes "My,Type".
        /// </summary>
        public static string GetTypeName(string typeName)
        {
            var i = typeName.IndexOfAny(signatureChars);

            if (i > 0)
            {
                typeName = typeName.Substring(0, i);
            }


            if (typeName.Contains("\\"))
            {
                typeName = ProcessEscapedCharacters(typeName);
            }

            return typeName;
        }

#pragma warning disable

        /// <summary>
        /// Drops each backslash and keeps the character after it literally, so "a\\\\b" yields
        /// "a\\b"; a backslash at the very end is dropped.
        /// </summary>
        private static string ProcessEscapedCharacters(string input)
        {
            StringBuilder output = new StringBuilder();
            for (int index = 0; index < input.Length; index++)
            {
                if (input[index] == '\\')
                {
                    index++;
                    if (index == input.Length)
                        break;
                }

                output.Append(input[index]);
            }

            return output.ToString();
        }
#pragma warning restore

        /// <summary>
        /// With no assembly name, the module is searched first and mscorlib second, both without
        /// throwing, and only a miss in both throws. With an assembly name, the caller's binding
        /// options are passed on unchanged.
        /// </summary>
        private ITypeSignature GetNamedType(string typeName, string assemblyName, BindingOptions bindingOptions)
        {
            if (assemblyName == null)
            {
                ITypeSignature resultTypeSignature;

                resultTypeSignature = module.FindNamedType(typeName, null, bindingOptions | BindingOptions.DontThrowException);

                if (resultTypeSignature == null)
                {
                    resultTypeSignature = module.FindNamedType(typeName, "mscorlib", bindingOptions | BindingOptions.DontThrowException);
                }

                if (resultTypeSignature == null)
                {
                    throw new BindingException(string.Format(CultureInfo.InvariantCulture, "Cannot find type '{0}' in assembly {1} or mscorlib.", typeName, module));
                }

                return resultTypeSignature;
            }
            else
            {
                return module.FindNamedType(typeName, assemblyName, bindingOptions);
            }
        }

        /// <summary>
        /// An empty set of closing tokens means a top-level comma never ends the type; it always
        /// starts an assembly name.
        /// </summary>
        public ITypeSignature ParseTypeSignature(BindingOptions bindingOptions)
        {
            var result = ParseTypeSignature(EmptyArray<string>.GetInstance(), bindingOptions);

            return result;
        }

        /// <summary>
        /// Reads one type from the shared queue and stops at a closing token or at an unmatched
        /// "]". For an argument wrapped in "[...]", commas belong to its assembly name and its
        /// closing "]" is consumed. For an unwrapped argument, a comma or "]" is left in the queue
        /// for the caller. Example: "List`1[Int32]" reads "List`1", then "[" recurses and returns
        /// Int32 at "]", and this call then consumes that "]".
        /// </summary>
        private ITypeSignature ParseTypeSignature(string[] closingTokens, BindingOptions bindingOptions)
        {
            Context context = Context.None;

            // Read the first token, ignoring the eventual "[".
            var firstToken = tokens.Dequeue();
            Token typeToken;
            // A leading "[" marks an assembly-qualified generic argument such as "[System.Int32,
            // mscorlib]"; the real type name is the next token that is not a space.
            if (firstToken.Value == "[")
            {
                typeToken = GetToken("type name");
            }
            else
            {
                typeToken = firstToken;
            }

            if (typeToken.IsSeparator)
                throw CreateInvalidTokenException(typeToken, "type name");


            string assemblyName = null;
            Queue<TypeSignatureModifier> modifierQueue = new Queue<TypeSignatureModifier>();


            // The loop gathers modifiers and the assembly name. The type is resolved only after
            // the loop, because the assembly name can follow the modifiers.
            while (tokens.Count > 0)
            {
                var next = tokens.Peek();

                // This "]" closes the bracket this call opened, so it is consumed here and is not
                // read as the end of a generic list.
                if (next.Value == "]" && firstToken.Value == "[" && context != Context.GenericArgumentList)
                {
                    tokens.Dequeue();
                    break;
                }
                else if ((next.Value == "]" && firstToken.Value != "[" && context == Context.None) ||
                    (Array.IndexOf(closingTokens, next.Value) >= 0 && (next.Value != "," || firstToken.Value != "[")))
                {
                    // A "]" or closing comma that belongs to the caller is left in the queue; the
                    // caller's "]" case or "," case handles it.
                    break;
                }

                // Skip the token
                tokens.Dequeue();

                // Every modifier except "]" and "," is rejected inside a generic list, because the
                // list has to close before more modifiers can apply to the outer type.
                switch (next.Value)
                {
                    case "*":
                        if (context != Context.None)
                            throw CreateInvalidTokenException(next, "no context");

                        modifierQueue.Enqueue(TypeSignatureModifier.NativePointer);

                        break;

                    case "&":
                        if (context != Context.None)
                            throw CreateInvalidTokenException(next, "no context");

                        modifierQueue.Enqueue(TypeSignatureModifier.ManagedPointer);

                        break;

                    case "[]":
                        if (context != Context.None)
                            throw CreateInvalidTokenException(next, "no context");

                        modifierQueue.Enqueue(TypeSignatureModifier.Array);

                        break;

                    case "[*]":
                        if (context != Context.None)
                            throw CreateInvalidTokenException(next, "no context");

                        modifierQueue.Enqueue(new MultiDimensionalArrayModifier(1));

                        break;

                    // A "[" that was not merged into "[]", "[*]" or "[,…]" by Tokenize opens a
                    // generic argument list. The first argument is parsed at once, and later ones
                    // are parsed by the "," case.
                    case "[":
                        if (context != Context.None)
                            throw CreateInvalidTokenException(next, "no context");

                        var genericInstanceModifier = new GenericTypeInstanceModifier();
                        modifierQueue.Enqueue(genericInstanceModifier);

                        // Each argument is parsed with "," as its closing token, so it stops at
                        // the comma between arguments or at the list's "]".
                        genericInstanceModifier.GenericArguments.Add(ParseTypeSignature(new[] { "," }, bindingOptions | BindingOptions.ForceIntrinsicSubstitution));
                        context = Context.GenericArgumentList;
                        break;

                    // Ends the generic argument list. A stray "]" outside a list is an error.
                    case "]":
                        if (context == Context.GenericArgumentList)
                        {
                            context = Context.None;
                        }
                        else
                        {
                            throw CreateInvalidTokenException(next, "context of generic arguments");
                        }

                        break;

                    // Outside a generic list, a comma introduces a part of the assembly name.
                    // Inside one, it introduces the next generic argument.
                    case ",":
                        switch (context)
                        {
                            case Context.None:
                                Token assemblyToken = GetToken("assembly name");

                                if (assemblyToken.IsSeparator)
                                    throw CreateInvalidTokenException(assemblyToken, "assembly name");

                                // Later parts are joined with ", ", so "T, mscorlib,
                                // Culture=neutral" gives the assembly name "mscorlib,
                                // Culture=neutral".
                                if (assemblyName == null)
                                {
                                    assemblyName = assemblyToken.Value.Trim();
                                }
                                else
                                {
                                    assemblyName += ", " + assemblyToken.Value.Trim();
                                }

                                break;

                            // Peek returns the oldest queued modifier, so this relies on the
                            // generic list having been the first modifier read for this type.
                            case Context.GenericArgumentList:
                                ((GenericTypeInstanceModifier)modifierQueue.Peek()).GenericArguments.Add(
                                    ParseTypeSignature(new[] { "," }, bindingOptions | BindingOptions.ForceIntrinsicSubstitution));
                                break;

                            default:
                                throw CreateInvalidTokenException(next, "context of generic arguments");
                        }

                        break;

                    default:
                        // Tokenize merges "[" with the commas that follow it into one token such
                        // as "[,,]". Any other unknown token is an error.
                        if (next.Value != null && next.Value.Length > 2 && next.Value[0] == '[' && next.Value[next.Value.Length - 1] == ']')
                        {
                            // Malformed multi-dimensional array multiple dimensions in a single token, like "[,,,]"

                            if (next.Value.All(c => c == ',' || c == '[' || c == ']'))
                            {
                                if (context != Context.None)
                                    throw CreateInvalidTokenException(next, "no context");

                                // The token length minus one is the rank: "[,]" has length 3 and
                                // gives 2 dimensions.
                                modifierQueue.Enqueue(new MultiDimensionalArrayModifier(next.Value.Length - 1));
                                break;
                            }
                        }
                        throw CreateInvalidTokenException(next, "");

                    // A space between tokens carries no meaning here.
                    case " ":
                        break;
                }
            }

            // Generic arguments are already resolved, so only the outer type name is looked up
            // here.
            ITypeSignature resultTypeSignature = GetNamedType(typeToken.Value, assemblyName, bindingOptions);

            // Only a lookup with an explicit assembly name can get here, because without one
            // GetNamedType throws rather than return null.
            if (resultTypeSignature == null)
            {
                return null;
            }

            // Modifiers are applied in the order they were read, so "Int32*[]" becomes an array of
            // pointers and "List`1[Int32][]" becomes an array of the generic instance.
            while (modifierQueue.Count > 0)
            {
                var modifier = modifierQueue.Dequeue();

                if (modifier == TypeSignatureModifier.Array)
                {
                    resultTypeSignature = new ArrayTypeSignature(resultTypeSignature);
                }
                else if (modifier == TypeSignatureModifier.ManagedPointer)
                {
                    resultTypeSignature = new PointerTypeSignature(resultTypeSignature, true);
                }
                else if (modifier == TypeSignatureModifier.NativePointer)
                {
                    resultTypeSignature = new PointerTypeSignature(resultTypeSignature, false);
                }
                else if (modifier is MultiDimensionalArrayModifier multiDimensionalArrayModifier)
                {
                    // Each dimension is a default ArrayDimension, so no bounds are recorded, only
                    // the rank.
                    var dimensions = Enumerable.Range(0, multiDimensionalArrayModifier.Dimensions)
                        .Select(_ => default(ArrayDimension))
                        .ToArray();
                    resultTypeSignature = new ArrayTypeSignature(resultTypeSignature, dimensions);
                }
                else
                {
                    // Only a named type can be made generic, which is why the generic list has to
                    // come before any pointer or array modifier.
                    var genericInstanceModifier = (GenericTypeInstanceModifier)modifier;

                    resultTypeSignature = new GenericTypeInstanceTypeSignature((INamedType)resultTypeSignature, genericInstanceModifier.GenericArguments);
                }
            }

            return resultTypeSignature;
        }

        /// <summary>
        /// The message gives the whole input, the bad token, its position in the input and what was
        /// expected there.
        /// </summary>
        private ArgumentOutOfRangeException CreateInvalidTokenException(Token token, string expected)
            => new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, "Cannot parse '{0}'. Invalid token '{1}' at position {2}: expected: {3}.", name, token.Value, token.Position, expected));

        /// <summary>
        /// Throws if the queue is empty. It also skips space tokens, unless ignoreSpace is false,
        /// in which case a space is returned like any other token.
        /// </summary>
        private Token GetToken(string expected, bool ignoreSpace = true)
        {
            if (tokens.Count == 0)
            {
                throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture, "Cannot parse '{0}'. Expected at the end of the string: {1}.", name, expected));
            }

            var token = tokens.Dequeue();
            if (token.Value == " " && ignoreSpace)
            {
                return GetToken(expected);
            }

            return token;
        }

        /// <summary>
        /// A character from this set ends the current name fragment, unless an odd number of
        /// backslashes comes just before it.
        /// </summary>
        private static readonly char[] separators = new char[] { '*', '&', ',', '[', ']', ' ', '\n', '\f', '\t' };

        /// <summary>
        /// Splits the name into text fragments and single-character separators, each token keeping
        /// its start position. Separators escaped by backslashes stay inside the text. "[" directly
        /// followed by "]", or by "*" or commas and then "]", is merged into one token such as
        /// "[]", "[*]" or "[,,]".
        /// </summary>
        private void Tokenize()
        {
            int position = 0;
            Token previousToken = Token.Null;
            var tokenList = new List<Token>();
            while (position < this.name.Length)
            {
                int searchPosition = position;
                int separatorIndex = this.name.IndexOfAny(separators, searchPosition);

                // Skips escaped separators. A separator at index 0 is never treated as escaped.
                while (separatorIndex > 0 && this.name[separatorIndex - 1] == '\\')
                {
                    // Parse escape sequence.

                    // Check how many characters before that are "\".
                    int backslashPosition = separatorIndex - 1;
                    while (backslashPosition > 0 && this.name[backslashPosition - 1] == '\\')
                        backslashPosition--;

                    // For "a\\,b" the comma has one backslash before it, so the count is 2 and the
                    // loop goes on to the next separator. For "a\\\\,b" the count is 3, and that
                    // comma is a real separator.
                    int separatorCount = separatorIndex - backslashPosition + 1; // 1 is for the separator itself.
                    if (separatorCount % 2 != 0)
                        break;

                    // Start analysing after this separator.
                    searchPosition = separatorIndex + 1;

                    separatorIndex = this.name.IndexOfAny(separators, searchPosition);
                }


                // The name was probably not correctly formed, if this is true, but we accept this.
                if (separatorIndex < 0)
                    break;


                // typeToken is the text between the previous separator and this one; it is empty
                // when two separators are adjacent.
                Token separatorToken = this.CreateToken(separatorIndex, separatorIndex + 1);
                Token typeToken = this.CreateToken(position, separatorIndex);


                // Check if this is a space in a generic type.
                if (typeToken.IsNull)
                {
                    // With no text between two whitespace separators, the space token already
                    // added is removed and this one is dropped, so doubled whitespace leaves no
                    // space token.
                    if (previousToken.Value == " ") // two spaces after each other.
                    {
                        tokenList.RemoveAt(tokenList.Count - 1);
                    }

                    if (separatorToken.Value == " ")
                    {
                        separatorToken = Token.Null;
                    }
                }
                else
                {
                    tokenList.Add(typeToken);
                }

                // Write [] for array, since such a token does not exist by default
                if (previousToken.Value == "[" && separatorToken.Value == "]" && typeToken.IsNull)
                {
                    // The "[" already in the list is replaced by a single "[]" token covering both
                    // characters.
                    tokenList[tokenList.Count - 1] = this.CreateToken(separatorIndex - 1, separatorIndex + 1);

                    separatorToken = Token.Null;
                }

                // Replace any token of the form [,] or [,,] or [,,,] etc. with a single token so that tokens queue can be processed without
                // through special case code.
                else if (previousToken.Value?.Length > 0 &&
                    previousToken.Value[0] == '[' && previousToken.Value[previousToken.Value.Length - 1] != ']' &&
                    previousToken.Position + previousToken.Value.Length == separatorIndex)
                {
                    // Only happens when the previous token starts with "[", is still open and ends
                    // right at this separator, with no text between; the token is extended by one
                    // character.
                    var trimmedToken = separatorToken.Value;
                    if (trimmedToken == "*" || trimmedToken == "," || trimmedToken == "]")
                    {
                        // The merged token becomes previousToken, so the next adjacent comma or
                        // "]" extends it again, as in "[" → "[," → "[,]".
                        tokenList[tokenList.Count - 1] = previousToken = this.CreateToken(previousToken.Position, separatorIndex + 1);
                        position = separatorIndex + 1;
                        continue;
                    }
                }


                // Separators cleared above (merged brackets or collapsed spaces) are not added.
                if (!separatorToken.IsNull)
                {
                    tokenList.Add(separatorToken);
                }

                previousToken = separatorToken;
                position = separatorIndex + 1;
            }

            // Text after the last separator becomes the final token only when at least two
            // characters of it remain.
            if (position < this.name.Length - 1)
            {
                tokenList.Add(new Token(this.name.Substring(position), position));
            }


            this.tokens = new Queue<Token>(tokenList);
        }

        /// <summary>
        /// end is exclusive, so CreateToken(i, i + 1) is the single character at i.
        /// </summary>
        private Token CreateToken(int start, int end) => new Token(this.name.Substring(start, end - start), start);

        /// <summary>
        /// Value is the token text and Position its start index in the input, used in error
        /// messages and for the adjacency check in Tokenize.
        /// </summary>
        private struct Token
        {
            public readonly string Value;
            public readonly int Position;

            /// <summary>
            /// The default struct: Value is null, so IsNull is true; Tokenize uses it as "no
            /// previous token" and "drop this separator".
            /// </summary>
            public static readonly Token Null;

            /// <summary>
            /// Tab, newline and form feed are stored as " ", so later checks only compare against a
            /// single space.
            /// </summary>
            public Token(string value, int position)
            {
                if (IsSpace(value))
                {
                    value = " ";
                }

                this.Value = value;
                this.Position = position;
            }

            /// <summary>
            /// Also true for an empty fragment between two adjacent separators.
            /// </summary>
            public bool IsNull => string.IsNullOrEmpty(this.Value);

            /// <summary>
            /// True only for a one-character token from the separator set; merged tokens such as
            /// "[]" are not separators.
            /// </summary>
            public bool IsSeparator
            {
                get
                {
                    if (this.Value.Length != 1)
                        return false;

                    foreach (var sep in NameParser.separators)
                    {
                        if (this.Value[0] == sep)
                            return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Only single characters count; longer runs of whitespace are never one token, because
            /// each whitespace character is a separator.
            /// </summary>
            private static bool IsSpace(string token)
            {
                if (token.Length != 1)
                    return false;

                switch (token[0])
                {
                    case ' ':
                    case '\t':
                    case '\n':
                    case '\f':
                        return true;
                }

                return false;
            }

            public override string ToString()
            {
                return this.Value ?? "Null";
            }
        }
    }
}
