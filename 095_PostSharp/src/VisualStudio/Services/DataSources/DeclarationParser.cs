/*
 * Turns declaration strings of the form "X:name", where X is A, T, M, R, F, P or E, into
 * DeclarationInfo objects for assemblies, types, methods, parameters, fields, properties and
 * events. ParseDeclaration splits off the prefix and hands the rest to a kind-specific parser.
 * That parser drops an optional "[assembly]" group, splits the declaring type from the member at
 * the last "::", and builds or fetches the type and assembly objects along the way. All parsers
 * share one cache keyed by kind and string, so repeated names return the same objects. CreateCache
 * must run before any parse call, because the parsers use the cache without a null check. Derived
 * classes supply the error location, the default assembly name and an optional rewrite of the raw
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Immutable;

using PostSharp.VisualStudio.Model.Code;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Aspects.Advices;

namespace PostSharp.VisualStudio.Services.DataSources
{
    /// <summary>
    /// The PostSharp ThreadAffine threading model ties each instance to one thread, and the cache
    /// below is read and written with no locking of its own.
    /// </summary>
    [ThreadAffine]
    internal abstract class DeclarationParser
    {
        /// <summary>
        /// Characters at which the parameter scanner in ParseParametrizedMember stops: square
        /// brackets for array or qualifier groups, angle brackets for generic depth, and the comma
        /// and closing parenthesis that end a parameter.
        /// </summary>
        private static readonly char[] parseMethodParameterTokens;
        /// <summary>
        /// Shared by every parse method; it is null until CreateCache runs and null again after
        /// ClearCache. The Child aspect makes the dictionary a child of this object, while its
        /// items are held only as references.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<CacheKey, DeclarationInfo> parseCache;

        /// <summary>
        /// Maps method-name prefixes to the accessor role they mark. No prefix begins another, so
        /// at most one can match a given name in ParseMethod.
        /// </summary>
        private static readonly ImmutableDictionary<string, AccessorSemantic> accessors;
        /// <summary>
        /// Keyed by the name of each OperatorSemantic value; a method named "op_X" is looked up by
        /// comparing X with these keys.
        /// </summary>
        private static readonly ImmutableDictionary<string, OperatorSemantic> operators;

        /// <summary>
        /// Text placed in every FormatException message so the failing input can be located.
        /// </summary>
        protected abstract string GetCurrentLocation();
        /// <summary>
        /// Assembly name used when a type or member string has no leading "[assembly]" group.
        /// </summary>
        protected abstract string GetDefaultAssemblyName();

        /// <summary>
        /// Builds the static lookup tables once; the operator table gets one entry per value
        /// returned by Enum.GetValues for OperatorSemantic.
        /// </summary>
        static DeclarationParser()
        {
            parseMethodParameterTokens = new char[] { '[', ']', ',', '<', '>', ')' };

            accessors = new Dictionary<string, AccessorSemantic>()
            {
                { "get_", AccessorSemantic.Get },
                { "set_", AccessorSemantic.Set },
                { "add_", AccessorSemantic.Add },
                { "remove_", AccessorSemantic.Remove },
                { "raise_", AccessorSemantic.Raise }
            }.ToImmutableDictionary();

            var operatorsBuilder = ImmutableDictionary.CreateBuilder<string, OperatorSemantic>();
            foreach (OperatorSemantic op in Enum.GetValues(typeof(OperatorSemantic)))
            {
                operatorsBuilder.Add(op.ToString(), op);
            }
            operators = operatorsBuilder.ToImmutable();
        }

        /// <summary>
        /// Hook run first by ParseDeclaration. The default returns the input unchanged, and a null
        /// result makes ParseDeclaration return null without parsing or caching.
        /// </summary>
        protected virtual string ResolveDeclarationString( string declarationStr )
        {
            return declarationStr;
        }

        /// <summary>
        /// Starts a new, empty cache sized for 1024 entries; objects parsed before this call are no
        /// longer shared with later results.
        /// </summary>
        protected void CreateCache()
        {
            this.parseCache = new AdvisableDictionary<CacheKey, DeclarationInfo>(1024);
        }

        /// <summary>
        /// After this call every parse method throws a NullReferenceException until CreateCache
        /// runs again.
        /// </summary>
        protected void ClearCache()
        {
            this.parseCache = null;
        }

        /// <summary>
        /// Pairs a declaration kind with a string, so the same text can be cached separately under
        /// different kinds. ParseDeclaration, ParseEvent, ParseAssembly and ParseProperty's lookup
        /// use the text as given, while ParseType, GetEvent and GetProperty use the normalized
        /// name.
        /// </summary>
        private struct CacheKey
        {
            private readonly DeclarationKind declarationKind;
            private readonly string declaration;

            public CacheKey(DeclarationKind declarationKind, string declaration)
            {
                this.declarationKind = declarationKind;
                this.declaration = declaration;
            }

            /// <summary>
            /// Two keys are equal only when both kind and string match; the cast assumes the other
            /// object is a CacheKey.
            /// </summary>
            public override bool Equals(object obj)
            {
                CacheKey objCast = (CacheKey)obj;
                return objCast.declarationKind == this.declarationKind && objCast.declaration == this.declaration;
            }

            /// <summary>
            /// Hashes the string only, so the same text under different kinds lands in one bucket
            /// and Equals tells the entries apart. The string must not be null.
            /// </summary>
            public override int GetHashCode()
            {
                return this.declaration.GetHashCode();
            }
        }

        /// <summary>
        /// Splits at the last "::", so "Ns.Outer+Inner::Method" gives type "Ns.Outer+Inner" and
        /// member "Method". A name with no "::" throws a FormatException.
        /// </summary>
        private void SplitTypeAndMember( string fullName, out string typeName, out string memberName )
        {
            int index = fullName.LastIndexOf("::");
            if (index < 0)
            {
                throw new FormatException($"Invalid declaration name in {GetCurrentLocation()} .");
            }

            typeName = fullName.Substring(0, index);
            memberName = fullName.Substring(index + 2);
        }

        /// <summary>
        /// Produces the dotted form used in cache keys and full names. "::", '+' and '#' all become
        /// '.', a trailing "()" is dropped, and square-bracket groups are removed. For example,
        /// "[MyLib]Ns.Outer+Inner::Run()" becomes "Ns.Outer.Inner.Run".
        /// </summary>
        private static string Normalize(string name)
        {
            name = name.Replace("::", ".")
                       .Replace('+', '.')
                       .Replace('#', '.');
            if (name.EndsWith("()"))
            {
                name = name.Substring(0, name.Length - 2);
            }

            // Remove assembly qualifiers on generic parameters.
            return RemoveAssemblyQualifiers(name);
        }

        /// <summary>
        /// Results are cached under the Any kind, keyed by the resolved string. A second call with
        /// the same text returns the same object without reparsing, and the kind-specific parsers
        /// keep their own entries as well.
        /// </summary>
        protected DeclarationInfo ParseDeclaration(string declarationStr)
        {
            declarationStr = this.ResolveDeclarationString(declarationStr);
            if (declarationStr == null)
            {
                return null;
            }

            DeclarationInfo result;

            CacheKey cacheKey = new CacheKey(DeclarationKind.Any, declarationStr);     
            if (parseCache.TryGetValue(cacheKey, out result))
            {
                return result;
            }

            // Normalize declaration
            string declaration = declarationStr.Replace('{', '<').Replace('}', '>');


            // The prefix is in the form of "X:", where X is a letter.
            int colonIndex = declaration.IndexOf(':');
            // Braces were turned into angle brackets above, so "Ns.List{T}" is parsed as
            // "Ns.List<T>". The prefix ends at the first colon: "M:Ns.C::Run(System.Int32)" gives
            // "M" and "Ns.C::Run(System.Int32)", because the "::" comes later. With no colon, the
            // whole string is taken as the prefix and name stays null.
            string prefix, name;
            if (colonIndex < 0)
            {
                prefix = declaration;
                name = null;
            }
            else
            {
                prefix = declaration.Substring(0, colonIndex);
                name = declaration.Substring(colonIndex + 1);
            }

            // R is a method parameter written as "method@name". Any other prefix, including an
            // empty one, throws a FormatException and caches nothing.
            switch (prefix)
            {
                case "A":
                    result = this.ParseAssembly(name);
                    break;

                case "T":
                    result = this.ParseType(name);
                    break;

                case "M":
                    result = this.ParseMethod(name);
                    break;

                case "R":
                    result = this.ParseParameter(name);
                    break;

                case "F":
                    result = this.ParseField(name);
                    break;

                case "P":
                    result = this.ParseProperty(name);
                    break;

                case "E":
                    result = this.ParseEvent(name);
                    break;

                default:
                    throw new FormatException($"Invalid declaration kind in {GetCurrentLocation()}.");
            }

            // Stored only after a parser returns, so input that throws above leaves no cache
            // entry.
            parseCache.Add(cacheKey, result);

            return result;
        }

        /// <summary>
        /// Returns the cached entry for the key cast to T, or null when there is none; an entry of
        /// another type under the key would fail the cast.
        /// </summary>
        private T GetCachedDeclaration<T>( CacheKey cacheKey )
            where T : DeclarationInfo
        {
            DeclarationInfo result;
            if (this.parseCache.TryGetValue(cacheKey, out result))
            {
                return (T)result;
            }

            return default(T);
        }

        /// <summary>
        /// Returns one AssemblyDeclarationInfo per assembly name, creating and caching it on first
        /// use. ParseType calls this for each type it creates.
        /// </summary>
        protected AssemblyDeclarationInfo ParseAssembly(string assemblyName)
        {
            CacheKey cacheKey = new CacheKey(DeclarationKind.Assembly, assemblyName);
            AssemblyDeclarationInfo g = GetCachedDeclaration<AssemblyDeclarationInfo>(cacheKey);

            if (g == null)
            {
                g = new AssemblyDeclarationInfo(assemblyName);
                parseCache.Add(cacheKey, g);
            }

            return g;
        }

       

        /// <summary>
        /// Caches under the text as given. GetEvent, used for add_, remove_ and raise_ accessors,
        /// caches under the normalized name, so these two paths keep separate entries.
        /// </summary>
        private DeclarationInfo ParseEvent(string fullName)
        {
            CacheKey cacheKey = new CacheKey(DeclarationKind.Event, fullName);
            DeclarationInfo result;

            if (!parseCache.TryGetValue(cacheKey, out result))
            {
               

                // Get name of the declaring type.
                TypeDeclarationInfo declaringType;
                string interfaceName;
                string normalizedFullName;
                string memberName;

                this.ParseMember(fullName, out normalizedFullName, out declaringType, out memberName, out interfaceName);


                // Construct the EventDeclarationInfo.
                result = new EventDeclarationInfo(normalizedFullName, memberName, interfaceName, declaringType);

                parseCache.Add(cacheKey, result);
                return result;
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Checks the cache under the text as given, then parses the name and index parameters and
        /// lets GetProperty find or create the property under its normalized name. The index types
        /// passed on are the raw strings, not the normalized ones.
        /// </summary>
        private PropertyDeclarationInfo ParseProperty(string fullName)
        {


            CacheKey cacheKey = new CacheKey(DeclarationKind.Property, fullName);
           
            DeclarationInfo result;

            if (!parseCache.TryGetValue(cacheKey, out result))
            {
               
               

                // Parse name and parameters.
                string interfaceName;
                TypeDeclarationInfo declaringType;
                List<string> parameterTypeNames, normalizedParameterTypeNames;
                string normalizedFullName, memberName;
                this.ParseParametrizedMember(fullName, out normalizedFullName, out memberName, out interfaceName, out declaringType, out parameterTypeNames, out normalizedParameterTypeNames);

                return this.GetProperty(normalizedFullName, declaringType, memberName, interfaceName, parameterTypeNames.ToArray());
            }
            else
            {
                return (PropertyDeclarationInfo)result;
            }
        }

        /// <summary>
        /// This is the shared first step for member strings: drop an optional "[assembly]" group,
        /// split type from member at the last "::", then split the member part into the
        /// interfaceName and memberName outputs. The normalized name comes from the original text;
        /// Normalize strips any assembly group there.
        /// </summary>
        private void ParseMember(string fullName, out string normalizedFullName, out TypeDeclarationInfo declaringType, out string memberName, out string interfaceName)
        {
            string fullNameWithoutAssembly;
            string assemblyName;
            this.ParseAssemblyName(fullName, out assemblyName, out fullNameWithoutAssembly);

            string typeName;
            this.SplitTypeAndMember(fullNameWithoutAssembly, out typeName, out memberName);

            // Member text such as "Ns.IFoo#Bar" becomes "Ns.IFoo.Bar" before the dotted split.
            memberName = memberName.Replace('#', '.');

            NameUtils.SplitDottedName(memberName, out interfaceName, out memberName);


            declaringType = this.ParseType(assemblyName, typeName);

            normalizedFullName = Normalize(fullName);
        }

        /// <summary>
        /// Shape of a compiler-generated auto-property backing field name, such as
        /// "&lt;Count&gt;k__BackingField".
        /// </summary>
        private const string backingFieldPrefix = "<";
        private const string backingFieldSuffix = ">k__BackingField";

        /// <summary>
        /// Returns the property name inside a backing field name, or null for an ordinary field.
        /// For "&lt;Count&gt;k__BackingField" (22 characters), it takes Substring(1, 22 - 1 - 16),
        /// which is "Count". The suffix test ignores case.
        /// </summary>
        private static string GetAutomaticPropertyName(string fieldName)
        {
            if (fieldName.StartsWith(backingFieldPrefix) && fieldName.EndsWith(backingFieldSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return fieldName.Substring(backingFieldPrefix.Length, fieldName.Length - backingFieldPrefix.Length - backingFieldSuffix.Length);
            }

            return null;
        }

        /// <summary>
        /// Neither reads nor writes the cache, so a field is cached only by ParseDeclaration under
        /// the Any kind. A backing field is linked to the property it stores.
        /// </summary>
        private DeclarationInfo ParseField(string fullName)
        {
          


                // Get name name of declaring type.
                string normalizedFullName;
                TypeDeclarationInfo declaringType;
                string memberName, interfaceName;
                this.ParseMember(fullName, out normalizedFullName, out declaringType, out memberName, out interfaceName);

                // Autopropery backing fields begins with <Property> and we need to extract the property information.
                string autoPropertyName = GetAutomaticPropertyName(memberName);

                PropertyDeclarationInfo autoProperty;
                // The property name is put back into the original text, so
                // "Ns.C::<Count>k__BackingField" is parsed as the property "Ns.C::Count". Replace
                // changes every occurrence of the field name in the string.
                if (autoPropertyName != null)
                {
                    // Generate full name for the property.
                    autoProperty = this.ParseProperty(fullName.Replace(memberName, autoPropertyName));
                }
                else
                {
                    autoProperty = null;
                }

                // Construct FieldDeclarationInfo.
                return new FieldDeclarationInfo(normalizedFullName, memberName, declaringType, autoProperty);
        }

        /// <summary>
        /// Picks the most specific result in this order: ".ctor", ".cctor", "op_" operator names,
        /// accessor prefixes, then an ordinary method. Each result gets the normalized full name,
        /// including the parameter list.
        /// </summary>
        private MethodDeclarationInfo ParseMethod(string fullName)
        {
            // Parse parameters.
            string interfaceName, declaration, declarationName;
            TypeDeclarationInfo declaringType;
            List<string> parameterTypeNames, normalizedParameterTypeNames;
            this.ParseParametrizedMember(
                fullName,
                out declaration,
                out declarationName,
                out interfaceName,
                out declaringType,
                out parameterTypeNames,
                out normalizedParameterTypeNames);

            // Look whether the method is a constructor, a special name or an accessor.

            if (declarationName == ".ctor")
            {
                // The fourth argument is what separates the two constructor names: false here for
                // ".ctor", true below for ".cctor".
                return new ConstructorDeclarationInfo(
                    declaration,
                    declarationName,
                    normalizedParameterTypeNames.ToArray(),
                    false,
                    declaringType);
            }
            else if (declarationName == ".cctor")
            {
                return new ConstructorDeclarationInfo(
                    declaration,
                    declarationName,
                    normalizedParameterTypeNames.ToArray(),
                    true,
                    declaringType);
            }
            else
            {
                // Handle overloaded operators.
                if (declarationName.StartsWith("op_"))
                {
                    // If the text after "op_" matches no operator name, the method falls through
                    // to the accessor checks and may end up as an ordinary method.
                    string op = declarationName.Substring(3);
                    foreach (var oper in operators)
                    {
                        // Conversion operators need a '~' followed by the target type. For
                        // "Ns.C::op_Implicit(Ns.C)~System.Int32", typeName is "System.Int32".
                        // Without a '~' after the first character, every conversion operator is
                        // skipped.
                        var isConversion = (oper.Value & OperatorSemantic.ConversionFlag) != 0;
                        string typeName = null;

                        if (isConversion)
                        {
                            var conversionIndex = declaration.IndexOf('~');
                            if (conversionIndex <= 0)
                            {
                                continue;
                            }

                            typeName = Normalize(declaration.Substring(conversionIndex + 1));
                        }

                        if (op == oper.Key)
                        {
                            return new OperatorDeclarationInfo(declaration,
                                declarationName,
                                interfaceName,
                                normalizedParameterTypeNames.ToArray(),
                                declaringType,
                                oper.Value,
                                typeName);
                        }
                    }
                }

                // Accessors methods.
                foreach (var accessorDescriptor in accessors)
                {
                    // Each prefix says which member owns the accessor and how many trailing
                    // parameters belong to the accessor itself. add_, remove_ and set_ take one;
                    // get_ and raise_ take none.
                    if (declarationName.StartsWith(accessorDescriptor.Key))
                    {
                        var semantic = accessorDescriptor.Value;
                        var nameOffset = accessorDescriptor.Key.Length;

                        DeclarationKind kind;
                        int accessorArgumentCount;
                        switch (semantic)
                        {
                            case AccessorSemantic.Add:
                            case AccessorSemantic.Remove:
                                kind = DeclarationKind.Event;
                                accessorArgumentCount = 1;
                                break;

                            case AccessorSemantic.Raise:
                                kind = DeclarationKind.Event;
                                accessorArgumentCount = 0;
                                break;

                            case AccessorSemantic.Set:
                                kind = DeclarationKind.Property;
                                accessorArgumentCount = 1;
                                break;

                            case AccessorSemantic.Get:
                                kind = DeclarationKind.Property;
                                accessorArgumentCount = 0;
                                break;

                            default:
                                throw new ApplicationException("Unexpected semantic.");

                        }

                        //Get parameters
                        string parameters = "";
                        // The leading parameters form the owner's index list. For
                        // "set_Item(System.Int32,System.String)", two parameters minus one leaves
                        // "(System.Int32)", so the owner is "Item(System.Int32)".
                        if (parameterTypeNames.Count - accessorArgumentCount > 0)
                        {
                            parameters = "(" + string.Join(",", parameterTypeNames.ToArray(), 0, parameterTypeNames.Count - accessorArgumentCount) + ")";
                        }


                        // Construct / retrieve declaring property
                        MemberDeclarationInfo declaringDeclarationInfo;
                        // Builds the owner's name from the already normalized type name, such as
                        // "Ns.C::Item(System.Int32)" or "Ns.C::IFoo.Item(System.Int32)". GetEvent
                        // and GetProperty normalize it again for their keys.
                        string propertyName = declaringType.FullName + "::";
                        if (!string.IsNullOrEmpty(interfaceName))
                        {
                            propertyName = propertyName + interfaceName + ".";
                        }
                        propertyName = propertyName + declarationName.Substring(nameOffset) + parameters;


                        if (kind == DeclarationKind.Event)
                        {
                            declaringDeclarationInfo = (MemberDeclarationInfo)GetEvent(propertyName, declaringType, declarationName.Substring(nameOffset), interfaceName);
                        }
                        else
                        {
                            // The property gets the normalized leading parameter types, the same
                            // ones used in the name built above.
                            string[] propertyParameters = new string[normalizedParameterTypeNames.Count - accessorArgumentCount];
                            normalizedParameterTypeNames.CopyTo(0, propertyParameters, 0, propertyParameters.Length);


                            declaringDeclarationInfo = this.GetProperty(
                                propertyName,
                                declaringType,
                                declarationName.Substring(nameOffset),
                                interfaceName,
                                propertyParameters);
                        }


                        

                        // The owner comes from the cache, so "get_X()" and "set_X(T)" both build
                        // "Ns.C::X" and share one property object.
                        return new AccessorDeclarationInfo(
                                declaration,
                                declarationName,
                                interfaceName,
                                normalizedParameterTypeNames.ToArray(),
                                declaringDeclarationInfo,
                                declaringType,
                                semantic);
                    }
                }

                // Ordinary method.
                return new MethodDeclarationInfo(
                    DeclarationKind.Method,
                    declaration,
                    declarationName,
                    interfaceName,
                    normalizedParameterTypeNames.ToArray(),
                    declaringType);
            }
        }

        /// <summary>
        /// Splits "Type::Name(params)" into its parts by jumping from token to token. Angle
        /// brackets track generic depth and a flag marks square brackets, so a comma separates
        /// parameters only at depth zero outside brackets. Each parameter is kept both as written
        /// (trimmed) and normalized.
        /// </summary>
        private void ParseParametrizedMember(string fullName, out string normalizedFullName, out string memberName, out string interfaceName, out TypeDeclarationInfo declaringType,
            out List<string> parameterTypeNames, out List<string> normalizedParameterTypeNames)
        {
           

            

                // Get parameter types. A generic parameter can include commas, so we have to maintain a depth.
                parameterTypeNames = new List<string>();
                normalizedParameterTypeNames = new List<string>();


                // Without '(', the whole string is the member name and both parameter lists stay
                // empty.
                int parameterStartIndex = fullName.IndexOf('(');
                string nameWithoutAssembly; // For the moment, we don't support parameter assemblies, so we can ignore it.
                if (parameterStartIndex < 0)
                {
                    memberName = fullName;
                }
                else
                {
                    memberName = fullName.Substring(0, parameterStartIndex);

                    int startIndex = parameterStartIndex + 1;
                    int previousStartIndex = startIndex;
                    int depth = 0;
                    bool sqbrackets = false;

                    for (; startIndex < fullName.Length; startIndex++)
                    {
                        // Running out of tokens before the closing ')' throws a FormatException.
                        startIndex = fullName.IndexOfAny(parseMethodParameterTokens, startIndex);
                        if (startIndex < 0)
                        {
                            throw new FormatException($"Invalid declaration name in {GetCurrentLocation()}.");
                        }

                        switch (fullName[startIndex])
                        {
                            // Brackets set a flag rather than a count, so the first ']' ends the
                            // bracketed state.
                            case '[':
                                sqbrackets = true;
                                continue;
                            case ']':
                                sqbrackets = false;
                                continue;
                            case ')':
                            case ',':
                                // For "M(Ns.Map<System.String,System.Int32>,System.Int32[])", the
                                // first comma is passed over at depth one. The second comma cuts
                                // "Ns.Map<System.String,System.Int32>", and ')' cuts
                                // "System.Int32[]". Empty text, as in "()", adds nothing.
                                if (depth == 0 && !sqbrackets)
                                {
                                    string t = fullName.Substring(previousStartIndex, startIndex - previousStartIndex).Trim();
                                    // otherwise copying the method declaration fails
                                    if (t.Length > 0)
                                    {
                                        parameterTypeNames.Add(t);
                                        normalizedParameterTypeNames.Add(Normalize(t));
                                    }
                                    

                                    previousStartIndex = startIndex + 1;
                                }

                                // Setting the index to the length ends the loop after its
                                // increment, so text after ')', such as a conversion's "~Type", is
                                // not read as parameters.
                                if (fullName[startIndex] == ')')
                                {
                                    startIndex = fullName.Length;
                                }
                                continue;
                            case '<':
                                depth++;
                                continue;
                            case '>':
                                depth--;
                                continue;
                            default:
                                throw new FormatException($"Invalid declaration name in file {GetCurrentLocation()}.");
                        }
                    }
                }


                // Parse.
                this.ParseMember(memberName, out nameWithoutAssembly, out declaringType, out memberName, out interfaceName);

                // The full name keeps the parameter list, so overloads get distinct names and
                // cache keys.
                normalizedFullName = Normalize(fullName);                     
            
        }

        /// <summary>
        /// Text is copied up to each '['. The group up to the next ']' is kept when it is "[]" or
        /// starts with a comma, as in "[,]"; otherwise it is skipped. So "[MyLib]Ns.C" gives
        /// "Ns.C", while "Ns.C[]" stays unchanged.
        /// </summary>
        private static string RemoveAssemblyQualifiers(string typeName)
        {
            if (!typeName.Contains("["))
            {
                return typeName;
            }


            // Use StringBuilder if we have to alter
            StringBuilder stringBuilder = new StringBuilder(typeName.Length);


            // Copy from left to right. Each time we find an assembly identifier, skip it.
            int index = 0;
            int nextGenericParameterIndex;
            while (index < typeName.Length && (nextGenericParameterIndex = typeName.IndexOf('[', index)) >= 0) 
            {
                stringBuilder.Append(typeName.Substring(index, nextGenericParameterIndex - index));

                int nextCommaIndex = typeName.IndexOf(',', nextGenericParameterIndex);
                int nextClosingQuadbracketIndex = typeName.IndexOf(']', nextGenericParameterIndex);

                if (nextClosingQuadbracketIndex < 0)
                {
                    // This is weird. Keep the original type name.
                    return typeName;
                }
                if (nextClosingQuadbracketIndex == (nextGenericParameterIndex + 1) || (nextCommaIndex == (nextGenericParameterIndex + 1) && nextClosingQuadbracketIndex > nextGenericParameterIndex))
                {
                    // This is an array specifier. Keep it.

                    stringBuilder.Append(typeName.Substring(nextGenericParameterIndex, nextClosingQuadbracketIndex - nextGenericParameterIndex + 1));

                }


                // The next search starts past the group just handled.
                index = nextClosingQuadbracketIndex + 1;               
            }

            // Copy the end.
            if (index < typeName.Length)
            {
                stringBuilder.Append(typeName.Substring(index));
            }

            return stringBuilder.ToString();
        }

        private DeclarationInfo ParseParameter(string fullName)
        {
            int atIndex = fullName.LastIndexOf('@');
            string methodName = fullName.Substring(0, atIndex);
            string parameterName = fullName.Substring(atIndex + 1);

            MethodDeclarationInfo method = ParseMethod(methodName);

            DeclarationInfo info = new ParameterDeclarationInfo(Normalize(fullName), parameterName, method);
            return info;
        }

        /// <summary>
        /// A leading "[name]" group gives the assembly, so "[MyLib]Ns.C::Run" yields "MyLib" and
        /// "Ns.C::Run". The input must be non-empty, and a group with no ']' throws a
        /// FormatException.
        /// </summary>
        private void ParseAssemblyName(string fullName, out string assemblyName, out string nameWithoutAssembly)
        {
            if (fullName[0] == '[')
            {
                int endBracket = fullName.IndexOf(']');
                if (endBracket < 0)
                {
                    throw new FormatException($"Invalid declaration name in file {GetCurrentLocation()}.");
                }

                assemblyName = fullName.Substring(1, endBracket - 1);
                nameWithoutAssembly = fullName.Substring(endBracket + 1);
            }
            else
            {
                assemblyName = GetDefaultAssemblyName();
                nameWithoutAssembly = fullName;
            }
        }

        /// <summary>
        /// Handles the "T:" form, whose type name may begin with an "[assembly]" group.
        /// </summary>
        private DeclarationInfo ParseType(string typeName)
        {
            string typeNameWithoutAssembly, assemblyName;
            this.ParseAssemblyName(typeName, out assemblyName, out typeNameWithoutAssembly);

            // Parse assembly.
            return ParseType(assemblyName, typeNameWithoutAssembly);
        }

        /// <summary>
        /// Returns one TypeDeclarationInfo per normalized type name. The key holds only the name,
        /// so for a cached type the assembly passed on a later request is not used. The assembly is
        /// parsed only when the type is new.
        /// </summary>
        private TypeDeclarationInfo ParseType( string assemblyName, string typeName )
        {
            string normalizedFullName = Normalize(typeName);

            CacheKey cacheKey = new CacheKey( DeclarationKind.Type, normalizedFullName );
            TypeDeclarationInfo t = GetCachedDeclaration<TypeDeclarationInfo>( cacheKey );

            if (t == null)
            {
                AssemblyDeclarationInfo assembly = this.ParseAssembly(assemblyName);

                string namespaceName, name;
                NameUtils.SplitDottedName(typeName, out namespaceName, out name);

                // Construct TypeInfo.
                t = new TypeDeclarationInfo(
                    Normalize(normalizedFullName),
                    namespaceName,
                    Normalize(name),
                    assembly);

                this.parseCache.Add(cacheKey, t);
            }

            return t;
        }

        /// <summary>
        /// Find-or-create for an event by normalized name, so add_, remove_ and raise_ accessors of
        /// one event share one object.
        /// </summary>
        private DeclarationInfo GetEvent(string fullName, TypeDeclarationInfo declaringType, string memberName, string interfaceName)
        {
            DeclarationInfo result;

            string normalizedFullName = Normalize(fullName);
            CacheKey cacheKey = new CacheKey(DeclarationKind.Event, normalizedFullName);

            if (!parseCache.TryGetValue(cacheKey, out result))
            {

                

                result = new EventDeclarationInfo(normalizedFullName, memberName, interfaceName, declaringType);
                parseCache.Add(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// Find-or-create for a property by normalized name, used by ParseProperty and by get_ and
        /// set_ accessors. The first caller's names and parameters are the ones stored.
        /// </summary>
        private PropertyDeclarationInfo GetProperty(string fullName, TypeDeclarationInfo declaringType, string propertyName, string interfaceName, string[] parameters)
        {
            DeclarationInfo result;

            string normalizedFullName = Normalize(fullName);
            CacheKey cacheKey = new CacheKey(DeclarationKind.Property, normalizedFullName);

            if (!parseCache.TryGetValue(cacheKey, out result))
            {
                result = new PropertyDeclarationInfo(normalizedFullName, propertyName, interfaceName, parameters, declaringType);

                parseCache.Add(cacheKey, result);
            }
            return (PropertyDeclarationInfo)result;
        }
    }
}
