/*
 * Turns declaration strings of the form "kind:name" into cached DeclarationInfo objects for
 * assemblies, types, methods, parameters, fields, properties and events. ParseDeclaration splits
 * off the one-letter kind and dispatches to a per-kind parser. Member parsers peel off an optional
 * "[assembly]" prefix, the declaring type before the last "::", an optional interface qualifier
 * and, for methods and properties, the parameter list. Every parser shares parseCache, keyed by
 * kind plus string, so a type reached through many members resolves to one TypeDeclarationInfo.
 * CreateCache must run before any parse, and Initialize must set the project before an assembly is
 * resolved.
 */
#pragma warning disable
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.ToolWindows;
using PostSharp.VisualStudio.Utils;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Collections.Immutable;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility.Errors.Definition;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Patterns.Model.Implementation;
using PostSharp.Patterns.Recording.Implementation;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [ThreadUnsafe]
    internal abstract partial class DeclarationParser
    {
        /// <summary>
        /// Set by Initialize; its ResolvedAssemblyReferences map lets ParseAssembly turn an
        /// assembly name into a file path and project id, so it must be assigned before the first
        /// parse that reaches an assembly.
        /// </summary>
        [Reference]
        PsProjectTargetInfo project;
        /// <summary>
        /// The scanner in ParseParametrizedMember stops only at these characters. Generic braces
        /// have already become angle brackets in ParseDeclaration, so '&lt;' and '&gt;' are enough
        /// to track nesting.
        /// </summary>
        static readonly char[] parseMethodParameterTokens = { '[', ']', ',', '<', '>', ')' };
        /// <summary>
        /// Null until CreateCache runs and again after ClearCache. It holds shared assembly and
        /// type infos, per-kind member entries, and each top-level result under
        /// DeclarationKind.Any.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        AdvisableDictionary<CacheKey, DeclarationInfo> parseCache;

        /// <summary>
        /// Accessors that are known to the parser.
        /// </summary>
        static readonly ImmutableDictionary<string, AccessorSemantic> accessors =
            (new Dictionary<string, AccessorSemantic>
            {
                {"get_", AccessorSemantic.Get},
                {"set_", AccessorSemantic.Set},
                {"add_", AccessorSemantic.Add},
                {"remove_", AccessorSemantic.Remove},
                {"raise_", AccessorSemantic.Raise}
            }).ToImmutableDictionary();

        /// <summary>
        /// Filled once by the static constructor with every OperatorSemantic name as key.
        /// ParseMethod compares the text after "op_" against these keys.
        /// </summary>
        static readonly ImmutableDictionary<string, OperatorSemantic> operators;


        /// <summary>
        /// Only used to fill in the location in FormatException messages when a declaration string
        /// cannot be parsed.
        /// </summary>
        protected abstract string GetCurrentLocation();
        /// <summary>
        /// Supplies the assembly for type and member names that do not start with a bracketed
        /// assembly qualifier.
        /// </summary>
        protected abstract string GetDefaultAssemblyName();


        /// <summary>
        /// Weak name table.
        /// </summary>
        [Reference] public NameTable NameTable { get; }


        /// <summary>
        /// Only stores the name table. The cache and the project are set up separately, by
        /// CreateCache and Initialize.
        /// </summary>
        protected DeclarationParser(NameTable codeModelNameTable)
        {
            this.NameTable = codeModelNameTable;
        }

        /// <summary>
        /// Must be called before parsing any assembly-qualified or member declaration, because
        /// ParseAssembly dereferences the stored project.
        /// </summary>
        protected void Initialize(PsProjectTargetInfo project)
        {
            this.project = project;
        }

        /// <summary>
        /// Builds the operator lookup from the enum's value names, so an enum member named X makes
        /// a method called "op_X" recognisable as that operator.
        /// </summary>
        static DeclarationParser()
        {
            ImmutableDictionary<string, OperatorSemantic>.Builder builder = ImmutableDictionary.CreateBuilder<string, OperatorSemantic>();
            foreach (object enumValue in Enum.GetValues(typeof(OperatorSemantic)))
            {
                builder.Add(enumValue.ToString(), (OperatorSemantic)enumValue);
            }
            operators = builder.ToImmutable();
        }

        /// <summary>
        /// Hook for derived parsers to rewrite the raw declaration string. A null return makes
        /// ParseDeclaration return null without touching the cache.
        /// </summary>
        protected virtual string ResolveDeclarationString(string declarationStr)
        {
            return declarationStr;
        }


        /// <summary>
        /// Creates an empty cache with room for 1024 entries. Every parse method reads and writes
        /// this dictionary, so it must exist before the first call.
        /// </summary>
        protected void CreateCache()
        {
            this.parseCache = new AdvisableDictionary<CacheKey, DeclarationInfo>(1024 /* Initial capacity */);
        }

        /// <summary>
        /// Drops every cached declaration. Parsing cannot resume until CreateCache creates a new
        /// dictionary.
        /// </summary>
        protected void ClearCache()
        {
            this.parseCache = null;
        }


        /// <summary>
        /// Cuts at the last "::", so "Ns.Outer::Method" gives type "Ns.Outer" and member "Method".
        /// A name without "::" is rejected as malformed.
        /// </summary>
        private void SplitTypeAndMember(string fullName, out string typeName, out string memberName)
        {
            int index = fullName.LastIndexOf("::");
            if (index < 0)
            {
                throw new FormatException(string.Format("Invalid declaration name in {0} .", GetCurrentLocation()));
            }
            typeName = fullName.Substring(0, index);
            memberName = fullName.Substring(index + 2);
        }

        /// <summary>
        /// Produces the comparison form used in cache keys and names. For example, "Ns.A+B::M()"
        /// becomes "Ns.A.B.M": "::", '+' and '#' all become dots, a trailing empty parameter list
        /// is dropped, and bracketed assembly qualifiers are stripped.
        /// </summary>
        private static string Normalize(string name)
        {
            name = name.Replace("::", ".").Replace('+', '.').Replace('#', '.');
            if (name.EndsWith("()"))
            {
                name = name.Substring(0, name.Length - 2);
            }

            return RemoveAssemblyQualifiers(name);
        }


        /// <summary>
        /// Entry point. It resolves the string, returns a result already cached for that exact
        /// resolved text, otherwise dispatches on the kind letter and caches the result under
        /// DeclarationKind.Any.
        /// </summary>
        protected DeclarationInfo ParseDeclaration(string declarationStr)
        {
            string resolvedDeclarationString = this.ResolveDeclarationString(declarationStr);
            if (resolvedDeclarationString == null)
            {
                return null;
            }

            // The Any key uses the resolved string before brace replacement and normalization. It
            // therefore never collides with the per-kind keys that the individual parsers add.
            CacheKey cacheKey = new CacheKey(DeclarationKind.Any, resolvedDeclarationString);
            DeclarationInfo result;
            if (parseCache.TryGetValue(cacheKey, out result))
            {
                return result;
            }

            // The declaration string may include {'s or }'s from generic method instantiations. Replace with <'s and >'s
            string normalizedStr = resolvedDeclarationString.Replace('{', '<').Replace('}', '>');

            // The first ':' separates the kind, so "M:Ns.T::Foo(int)" gives kind "M" and name
            // "Ns.T::Foo(int)". The later "::" stays in the name. With no ':' at all, the whole
            // string is taken as the kind and the name is null.
            int index = normalizedStr.IndexOf(':');
            string kind;
            string name;
            if (index < 0)
            {
                kind = normalizedStr;
                name = null;
            }
            else
            {
                kind = normalizedStr.Substring(0, index);
                name = normalizedStr.Substring(index + 1);
            }
            // Any kind other than the seven letters A, T, M, R, F, P and E throws a
            // FormatException naming the current location.
            switch (kind)
            {
                case "A":
                    result = ParseAssembly(name);
                    break;

                case "T":
                    result = ParseType(name);
                    break;

                case "M":
                    result = ParseMethod(name);
                    break;

                case "R":
                    result = ParseParameter(name);
                    break;

                case "F":
                    result = ParseField(name);
                    break;

                case "P":
                    result = ParseProperty(name);
                    break;

                case "E":
                    result = ParseEvent(name);
                    break;

                default:
                    throw new FormatException(string.Format("Invalid declaration kind in {0}.", GetCurrentLocation()));
            }
            // Stored under the Any key even when the specific parser already cached the same
            // object under its own kind key. The two keys differ, so Add does not clash.
            parseCache.Add(cacheKey, result);
            return result;
        }

        /// <summary>
        /// Returns null when nothing is cached under the key. Because the kind is part of the key,
        /// the cast meets only the type stored for that kind.
        /// </summary>
        private T GetCachedDeclaration<T>(CacheKey cacheKey) where T : DeclarationInfo
        {
            return this.parseCache.TryGetValue(cacheKey, out DeclarationInfo declaration) ? (T) declaration : null;
        }

        /// <summary>
        /// Caches by the resolved file path, lower-cased, when the project knows the reference, and
        /// by the lower-cased name otherwise. Two names resolving to one file therefore share a
        /// single AssemblyDeclarationInfo, which keeps the name seen first.
        /// </summary>
        protected AssemblyDeclarationInfo ParseAssembly(string assemblyName)
        {
            string cacheAssemblyName;
            if (this.project.ResolvedAssemblyReferences.TryGetValue(assemblyName, out ResolvedAssemblyReference resolvedAssemblyReference))
            {
                cacheAssemblyName = resolvedAssemblyReference.FilePath ?? assemblyName;
            }
            else
            {
                cacheAssemblyName = assemblyName;
            }

            var cacheKey = new CacheKey(DeclarationKind.Assembly, cacheAssemblyName.ToLowerInvariant());

            AssemblyDeclarationInfo result = this.GetCachedDeclaration<AssemblyDeclarationInfo>(cacheKey);

            if (result == null)
            {
                // For an unresolved assembly, resolvedAssemblyReference is null, so the file path
                // is null and the project id is the default value.
                result = new AssemblyDeclarationInfo(NameTable.AddSafe(assemblyName), NameTable.AddSafe(resolvedAssemblyReference?.FilePath), resolvedAssemblyReference?.ProjectId ?? default(PsProjectTargetId));
                parseCache.Add(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// Looks up and stores events under the raw, unnormalized string. Events created from
        /// add_/remove_/raise_ accessors go through GetEvent, which keys on the normalized name.
        /// </summary>
        private DeclarationInfo ParseEvent(string normalizedStr)
        {
            CacheKey cacheKey = new CacheKey(DeclarationKind.Event, normalizedStr);
            if (!parseCache.TryGetValue(cacheKey, out DeclarationInfo result))
            {
                TypeDeclarationInfo typeDeclaration;
                string declName;
                string interfaceName;
                string name;
                // Resolves the declaring type, the interface qualifier and the bare event name.
                // The normalized full name becomes the event's name.
                ParseMember(normalizedStr, out name, out typeDeclaration, out declName, out interfaceName);
                result = new EventDeclarationInfo(NameTable.AddSafe(name), NameTable.AddSafe(declName),
                    NameTable.AddSafe(interfaceName), typeDeclaration);
                parseCache.Add(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// Parses a property from its AST-derived declaration string. 
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        private PropertyDeclarationInfo ParseProperty(string fullName)
        {
            // Parse the normative part of the declaration string.
            CacheKey cacheKey = new CacheKey(DeclarationKind.Property, fullName);
            // On a miss, the property is built and cached by GetProperty under the normalized full
            // name. The raw-string key is therefore found only when the input is already in
            // normalized form.
            if (!parseCache.TryGetValue(cacheKey, out DeclarationInfo result))
            {
                string propertyName;
                TypeDeclarationInfo declaringType;
                List<string> parameterTypeNames;
                List<string> normalizedParameterTypeNames;
                string interfaceName;
                string name;
                ParseParametrizedMember(fullName, out name, out propertyName, out interfaceName, out declaringType,
                    out parameterTypeNames, out normalizedParameterTypeNames);

                // Passes the parameter type names as written, not their normalized forms, to
                // GetProperty.
                return GetProperty(name, declaringType, propertyName, interfaceName,
                    parameterTypeNames);
            }
            return (PropertyDeclarationInfo)result;
        }

        /// <summary>
        /// Example: "[Asm]Ns.T::IFoo.Bar" yields assembly "Asm" and type "Ns.T". SplitDottedName
        /// then yields interface "IFoo" and member "Bar". The declaring type comes from ParseType,
        /// so it is shared through the cache.
        /// </summary>
        private void ParseMember(string fullName, out string normalizedFullName, out TypeDeclarationInfo declaringType,
            out string memberName, out string interfaceName)
        {
            // Make separate out the assembly and the rest.
            string assemblyName;
            ParseAssemblyName(fullName, out assemblyName, out string nameWithoutAssembly);
            // Separate the full type name from the rest of the member declaration.
            string fullTypeName;
            this.SplitTypeAndMember(nameWithoutAssembly, out fullTypeName, out memberName);
            // Turns '#' into '.' so that explicit interface names written with '#' split the same
            // way as dotted ones.
            memberName = memberName.Replace('#', '.'); // Sometimes interfaces delimited by #, not .


            // Separate the member name from the interface name, if there is one.
            NameUtils.SplitDottedName(memberName, out interfaceName, out memberName);

            // Get the declaring type and update the type's cache.
            declaringType = ParseType(assemblyName, fullTypeName);
            // Normalizes the whole input, so an "[Asm]" prefix is removed by
            // RemoveAssemblyQualifiers and the "::" becomes a dot.
            normalizedFullName = Normalize(fullName);
        }

        /// <summary>
        /// Recognises compiler backing-field names: "&lt;Name&gt;k__BackingField" returns "Name".
        /// Any other field name returns null. The suffix check ignores case, while the '&lt;'
        /// prefix check uses the default string comparison.
        /// </summary>
        private static string GetAutomaticPropertyName(string fieldName)
        {
            const string backingFieldPrefix = "<";
            const string backingFieldSuffix = ">k__BackingField";
            if (fieldName.StartsWith(backingFieldPrefix) && fieldName.EndsWith(backingFieldSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return fieldName.Substring(backingFieldPrefix.Length, fieldName.Length - backingFieldPrefix.Length - backingFieldSuffix.Length);
            }
            return null;
        }

        /// <summary>
        /// Parses a field from an AST-derived declaration string.
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns>The deserialized field.</returns>
        private DeclarationInfo ParseField(string fullName)
        {
            TypeDeclarationInfo declaringType;
            string fieldName;
            string normalizedName;
            string interfaceName;
            ParseMember(fullName, out normalizedName, out declaringType, out fieldName, out interfaceName);

            // For a backing field, the owning automatic property is found by substituting the
            // property name into the field's declaration string. For example,
            // "Ns.T::<Name>k__BackingField" becomes "Ns.T::Name". string.Replace substitutes every
            // occurrence of the field name.
            string propertyName = GetAutomaticPropertyName(fieldName);
            PropertyDeclarationInfo automaticProperty;
            if (propertyName != null)
            {
                automaticProperty = this.ParseProperty(fullName.Replace(fieldName, propertyName));
            }
            else
            {
                automaticProperty = null;
            }
            // Field infos are not stored under a Field key. Only ParseDeclaration's Any entry
            // caches them, and their names are passed without going through the name table.
            return new FieldDeclarationInfo(normalizedName, fieldName, declaringType, automaticProperty);
        }

        /// <summary>
        /// Classifies a method in a fixed order: constructors, then op_ operators, then
        /// get_/set_/add_/remove_/raise_ accessors, and finally a plain method. The first match
        /// wins. Methods are not cached here, only through ParseDeclaration's Any key.
        /// </summary>
        private MethodDeclarationInfo ParseMethod(string fullName)
        {
            string methodName;
            TypeDeclarationInfo declaringType;
            List<string> parameterTypeNames, normalizedParameterTypeNames;

            string interfaceName;
            string name;
            ParseParametrizedMember(fullName, out name, out methodName, out interfaceName, out declaringType,
                out parameterTypeNames, out normalizedParameterTypeNames);

            // Special-case constructors
            if (methodName == ".ctor" || methodName == ".cctor")
            {
                // The boolean is true only for ".cctor", which separates the type initializer from
                // instance constructors.
                return new ConstructorDeclarationInfo(NameTable.AddSafe(name), NameTable.AddSafe(methodName), NameTable.AddSafe(normalizedParameterTypeNames), methodName == ".cctor", declaringType);
            }

            // Special-case operators.
            if (methodName.StartsWith("op_"))
            {
                // For "op_Implicit", the text compared with the operator names is "Implicit". When
                // no name matches, the method falls through to the accessor check and then to a
                // plain method.
                string maybeOperatorName = methodName.Substring(3);
                foreach (KeyValuePair<string, OperatorSemantic> pair in operators)
                {
                    // Operators carrying ConversionFlag need a "~ReturnType" suffix in the
                    // normalized name. For "...op_Implicit(int)~Ns.T", the return type is "Ns.T".
                    // Without a '~' after the first character, conversion entries are skipped and
                    // only the non-conversion operators can match.
                    bool isConversion = (pair.Value & OperatorSemantic.ConversionFlag) != 0;
                    string returnType = null;
                    if (isConversion)
                    {
                        int i = name.IndexOf('~');
                        if (i <= 0)
                            continue;

                        returnType = Normalize(name.Substring(i + 1));
                    }

                    if (maybeOperatorName == pair.Key)
                    {
                        // The conversion return type stays null for non-conversion operators.
                        return new OperatorDeclarationInfo(NameTable.Add(name), NameTable.AddSafe(methodName), NameTable.AddSafe(interfaceName),
                            normalizedParameterTypeNames.ToArray(), declaringType, pair.Value, NameTable.AddSafe(returnType));
                    }
                }
            }

            // Find accessors
            foreach (KeyValuePair<string, AccessorSemantic> pair in accessors)
            {
                // No accessor prefix is a prefix of another, so at most one entry can match,
                // whatever order the dictionary enumerates in. For example, "get_Item" yields Get
                // with target name "Item".
                if (methodName.StartsWith(pair.Key))
                {
                    AccessorSemantic semantic = pair.Value;
                    DeclarationKind targetKind;
                    string targetName = methodName.Substring(pair.Key.Length);
                    int targetParameterCount;

                    // targetParameterCount is the number of trailing accessor parameters that do
                    // not belong to the target member: the value of a setter, or the handler of
                    // add/remove. Get and raise add none.
                    switch (semantic)
                    {
                        case AccessorSemantic.Add:
                        case AccessorSemantic.Remove:
                            targetKind = DeclarationKind.Event;
                            targetParameterCount = 1;
                            break;

                        case AccessorSemantic.Raise:
                            targetKind = DeclarationKind.Event; targetParameterCount = 0; break;

                        case AccessorSemantic.Set:
                            targetKind = DeclarationKind.Property; targetParameterCount = 1; break;

                        case AccessorSemantic.Get:
                            targetKind = DeclarationKind.Property; targetParameterCount = 0; break;

                        default:
                            throw new ApplicationException("Unexpected semantic.");
                    }

                    // Rebuilds the target's parameter list from the accessor's leading parameters.
                    // For "set_Item(int,string)", 2 - 1 = 1, so the suffix is "(int)". For
                    // "get_Name()", the count is 0 and the suffix is empty.
                    string target = parameterTypeNames.Count-targetParameterCount > 0 ? "("+string.Join(",", (parameterTypeNames.ToArray()),0,parameterTypeNames.Count-targetParameterCount)+")" : "";
                    MemberDeclarationInfo targetDeclaration;
                    // Builds a string such as "Ns.T::IList.Item(int)" from the declaring type's
                    // normalized full name. GetEvent and GetProperty normalize it for their cache
                    // keys, so every accessor of one member resolves to the same target object.
                    string targetDeclarationString = declaringType.FullName + "::";
                    if (!string.IsNullOrEmpty(interfaceName))
                        targetDeclarationString += interfaceName + ".";
                    targetDeclarationString += targetName + target;

                    if (targetKind == DeclarationKind.Event)
                    {
                        targetDeclaration = (MemberDeclarationInfo)GetEvent(targetDeclarationString, declaringType, targetName, interfaceName);
                    }
                    else
                    {
                        // Property parameters are the normalized accessor parameter types minus
                        // the trailing value parameter. For a setter "set_Item(int,string)", this
                        // gives ["int"].
                        string[] propertyParameterNames = new string[normalizedParameterTypeNames.Count - targetParameterCount];
                        normalizedParameterTypeNames.CopyTo(0, propertyParameterNames, 0, propertyParameterNames.Length);

                        targetDeclaration = GetProperty(targetDeclarationString, declaringType, targetName, interfaceName, propertyParameterNames);
                    }

                    // Links the accessor to its event or property through targetDeclaration and
                    // records which role it plays via the semantic.
                    return new AccessorDeclarationInfo(NameTable.Add(name), NameTable.AddSafe(methodName), NameTable.AddSafe(interfaceName), NameTable.AddSafe(normalizedParameterTypeNames),
                        targetDeclaration, declaringType, semantic);
                }
            }

            // It is a regular method.
            return new MethodDeclarationInfo(DeclarationKind.Method, NameTable.AddSafe(name), NameTable.AddSafe(methodName), NameTable.AddSafe(interfaceName),
                NameTable.AddSafe(normalizedParameterTypeNames),
                declaringType);
        }

        /// <summary>
        /// Parses a parametrized member.
        /// </summary>
        /// <param name="fullName">The AST-derived method name.</param>
        /// <param name="parameterTypeNames">A list of parameter types taken from the method declaration name.</param>
        private void ParseParametrizedMember(string fullName, out string normalizedFullName, out string memberName, out string interfaceName, out TypeDeclarationInfo declaringType,
            out List<string> parameterTypeNames, out List<string> normalizedParameterTypeNames)
        {
            // Both lists stay empty when there is no '(' or the parentheses are empty.
            // parameterTypeNames keeps each type as written, while normalizedParameterTypeNames
            // holds the Normalize form at the same index.
            parameterTypeNames = new List<string>();
            normalizedParameterTypeNames = new List<string>();

            // The first '(' ends the member name. A name without '(' is handled as a member
            // without parameters.
            int index = fullName.IndexOf('(');
            if (index < 0)
            {
                memberName = fullName;
            }
            else
            {
                // Retrieve the member name
                memberName = fullName.Substring(0, index);

                // We want to strip out everything before and including the `([{ at the start, and everything after and including the }\])` at the end.
                // We are left with a comma delimited list of type declaration names.

                int memberToken = index + 1 /* right after the ( */;
                // typeStart marks where the current parameter's type text begins. It moves past
                // each top-level comma.
                int typeStart = memberToken;
                int braces = 0;         // Tracks nested templates
                bool openBrackets = false; // Tracks multiple param arrays. Don't delineate by ',' when encountered

                // Note, this only starts evaluating the fullname at the parameters, since the method declaration
                // name has already been evaluated to this point.

                // Loop until all parameter type names are gathered
                while (memberToken < fullName.Length)
                {
                    // Jumps straight to the next significant character. As a trace,
                    // "M(List<int,string>,int[,])" collects two entries: the comma inside "<...>"
                    // is ignored because braces is 1, the comma inside "[,]" is ignored because
                    // openBrackets is set, and the top-level comma and the ')' close the two
                    // types.
                    memberToken = fullName.IndexOfAny(DeclarationParser.parseMethodParameterTokens, memberToken);

                    // No ')' before the end of the string, as in "Foo(int", is a format error.
                    if (memberToken < 0)
                    {
                        // If we have a negative indexer that means we've run out of characters in the name
                        throw new FormatException(string.Format("Invalid declaration name in {0}.", GetCurrentLocation()));
                    }

                    switch (fullName[memberToken])
                    {
                        // Encountering a [ means we are waiting for a closing ] in this particular parameter
                        case '[':
                            openBrackets = true;
                            break;
                        // If we were waiting for a ], stop waiting
                        case ']':
                            openBrackets = false;
                            break;
                        case ',':       // Type name delimiter, and // Parameter name delimiter
                        case ')':       // Parameter name suffix delineates right after last param
                            if ((braces == 0) && !openBrackets)
                            {
                                // Foo(int,int) => "", because empty type arrays cannot
                                // exist.
                                string trimmed = fullName.Substring(typeStart, memberToken - typeStart).Trim();
                                // Skips the empty segment produced by "Foo()". A parameterless
                                // method therefore gets empty lists rather than one blank type.
                                if (trimmed.Length > 0)
                                {
                                    // Foo(List<List<int %%% >>) => do not delineate by
                                    // the comma that's in the template types. We only
                                    // store parameters that are at the brace nesting
                                    // level 0.
                                    parameterTypeNames.Add(trimmed);
                                    normalizedParameterTypeNames.Add(Normalize(trimmed));
                                }
                                // Delineate the type name by whatever precedes the
                                // memberToken (either , or ))
                                typeStart = memberToken + 1; // skip the comma in the type name
                            }

                            // A ')' ends the scan even when it is reached inside unbalanced angle
                            // brackets. In that case no type is added for the last segment.
                            if (fullName[memberToken] == ')')
                            {
                                // End of the parameter list, we are done.
                                memberToken = fullName.Length;
                            }
                            break;
                        // For each open template type, increase the nesting level
                        case '<':
                            ++braces;
                            break;
                        // For each close template type, decrease the nesting level
                        case '>':
                            --braces;
                            break;
                        // Anything besides these cases is an invalid parameter name.
                        default:
                            // Strictly one of []<>, or, are expected.
                            throw new FormatException(string.Format("Invalid declaration name in file {0}.", GetCurrentLocation()));
                    }

                    // Steps past the token just handled so that the next IndexOfAny search starts
                    // after it.
                    ++memberToken;
                }
            }
            // Resolves the declaring type and interface from the name before '('. Its normalized
            // output is discarded because the full name, including the parameters, is normalized
            // next.
            ParseMember(memberName, out _, out declaringType, out memberName, out interfaceName);        
            normalizedFullName = Normalize(fullName);
        }

        /// <summary>
        /// Removes bracketed qualifier groups while keeping array brackets. "int[]" and "int[,]"
        /// stay unchanged, while "[Asm]Ns.T.F" becomes "Ns.T.F" because "[Asm]" is neither empty
        /// nor comma-led.
        /// </summary>
        private static string RemoveAssemblyQualifiers(string typeName)
        {
            if (!typeName.Contains("["))
            {
                return typeName;
            }

            StringBuilder sb = new StringBuilder(typeName.Length);

            int i = 0;
            int i2;

            while (i < typeName.Length && (i2 = typeName.IndexOf('[', i)) >= 0)
            {
                sb.Append(typeName.Substring(i, i2 - i));

                int comma = typeName.IndexOf(',', i2);
                int bracket = typeName.IndexOf(']', i2);

                // A '[' with no closing ']' returns the input unchanged instead of a partly
                // rewritten string.
                if (bracket < 0)
                    return typeName;

                // We do not remove generic constraints, because they may conflict
                // if several generic types have different constraints.

                if (bracket == i2 + 1 || (comma == i2 + 1 && bracket > i2))
                {
                    // We remove the generic type name qualifiers, because they cannot be resolved using type names.
                    sb.Append(typeName.Substring(i2, bracket - i2 + 1));
                }

                // Resumes after the first ']' following the '[', so nested brackets are not
                // balanced. Text after that ']' is copied as ordinary text on the next pass.
                i = bracket + 1;
            }


            // Appends whatever follows the last bracket group, for example the member part after a
            // stripped assembly qualifier.
            if (i < typeName.Length)
            {
                sb.Append(typeName.Substring(i));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses a parameter from an AST-derived declaration string.
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns>The deserialized parameter.</returns>
        private DeclarationInfo ParseParameter(string fullName)
        {
            // Method part
            int index = fullName.LastIndexOf('@');
            // The last '@' separates the method from the parameter name, so "Ns.T::M(int)@x"
            // yields method "Ns.T::M(int)" and parameter "x". The string must contain '@' for
            // Substring to succeed.
            MethodDeclarationInfo declaringMethod = ParseMethod(fullName.Substring(0, index));

            // Parameter name
            return new ParameterDeclarationInfo(Normalize(fullName), fullName.Substring(index + 1), declaringMethod);
        }

        /// <summary>
        /// Separates an assembly from the rest of the name.
        /// </summary>
        /// <param name="fullName">The declaration name to be deserialized.</param>
        /// <param name="assemblyName">The  name of the assembly</param>
        /// <param name="nameWithoutAssembly">The decalaration name without the assembly.</param>
        private void ParseAssemblyName(string fullName, out string assemblyName, out string nameWithoutAssembly)
        {
            // "[MyAsm]Ns.T::F" splits into assembly "MyAsm" and "Ns.T::F". The first ']' ends the
            // assembly name, and a missing ']' is a format error.
            if (fullName[0] == '[')
            {
                // If the name stars with [, it is assumed that there is the full qualification, including the assembly name.
                int index = fullName.IndexOf(']');
                if (index < 0)
                {
                    throw new FormatException(string.Format("Invalid declaration name in file {0}.", GetCurrentLocation()));
                }
                assemblyName = fullName.Substring(1, index - 1);
                nameWithoutAssembly = fullName.Substring(index + 1);
            }
            else
            {
                // If the name is not qualified, use the "current" assembly.
                assemblyName = GetDefaultAssemblyName();
                // Unqualified names are treated as belonging to the assembly the derived parser
                // reports as default.
                nameWithoutAssembly = fullName;
            }
        }

        /// <summary>
        /// Parses a type from an AST-derived declaration string.
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        private DeclarationInfo ParseType(string typeName)
        {
            // Single-argument overload used by the "T:" kind. It splits off the assembly qualifier
            // and defers to the two-argument overload.
            string assemblyName;
            string fullTypeName;
            ParseAssemblyName(typeName, out assemblyName, out fullTypeName);
            return ParseType(assemblyName, fullTypeName);
        }

        /// <summary>
        /// Parses a type from its declaration string.
        /// </summary>
        /// <param name="typeName">The AST-derived type name.</param>
        /// <returns>The deserialized type.</returns>
        private TypeDeclarationInfo ParseType(string assemblyName, string typeName)
        {
            // The cache key uses only the normalized type name, without the assembly. The same
            // type name in two assemblies therefore shares the entry created first, along with
            // that entry's assembly.
            string normalizedTypeName = Normalize(typeName);

            CacheKey cacheKey = new CacheKey(DeclarationKind.Type, normalizedTypeName);

            TypeDeclarationInfo result = this.GetCachedDeclaration<TypeDeclarationInfo>(cacheKey);

            if (result == null)
            {
                AssemblyDeclarationInfo assembly = this.ParseAssembly(assemblyName);

                // The namespace and local name come from the unnormalized name. Normalize is then
                // applied to the local part, so a nested-type '+' becomes a dot there.
                NameUtils.SplitDottedName(typeName, out string @namespace, out string localTypeName);

                // Create the type declaration.
                result = new TypeDeclarationInfo(NameTable.AddSafe(Normalize(normalizedTypeName)), NameTable.AddSafe(@namespace),
                    NameTable.AddSafe(Normalize(localTypeName)),
                    assembly);
                parseCache.Add(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// Shared by accessor parsing. Caching under the normalized name lets add_, remove_ and
        /// raise_ of one event all point at a single EventDeclarationInfo.
        /// </summary>
        private DeclarationInfo GetEvent(string fullName, TypeDeclarationInfo declaringType, string memberName, string interfaceName)
        {
            DeclarationInfo result;

            string normalizedFullName = Normalize(fullName);
            CacheKey cacheKey = new CacheKey(DeclarationKind.Event, normalizedFullName);
            if (!parseCache.TryGetValue(cacheKey, out result))
            {
                result = new EventDeclarationInfo(NameTable.AddSafe(normalizedFullName),
                    NameTable.AddSafe(memberName), NameTable.AddSafe(interfaceName), declaringType);
                parseCache.Add(cacheKey, result);
            }
            return result;
        }

        /// <summary>
        /// Shared by ParseProperty and accessor parsing. Get and set accessors, and the property
        /// string itself, converge on one PropertyDeclarationInfo when their normalized names are
        /// equal.
        /// </summary>
        private PropertyDeclarationInfo GetProperty(string fullName, TypeDeclarationInfo declaringType, string propertyName, string interfaceName, IList<string> parameters)
        {
            DeclarationInfo result;

            string normalizedFullName = Normalize(fullName);
            CacheKey cacheKey = new CacheKey(DeclarationKind.Property, normalizedFullName);
            if (!parseCache.TryGetValue(cacheKey, out result))
            {
                result = new PropertyDeclarationInfo(NameTable.AddSafe(normalizedFullName),
                    NameTable.AddSafe(propertyName), NameTable.AddSafe(interfaceName), NameTable.AddSafe(parameters), declaringType);
                parseCache.Add(cacheKey, result);
            }
            return (PropertyDeclarationInfo)result;
        }

        /// <summary>
        /// Dictionary key pairing a declaration kind with a string. Equal strings under different
        /// kinds stay separate entries, so a type and the Any entry for the same text do not
        /// collide.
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

            public override bool Equals(object obj)
            {
                // The cast assumes the other object is also a CacheKey, which holds for lookups in
                // parseCache. Equality requires both the kind and the exact string to match.
                CacheKey isoTwo = (CacheKey)obj;
                return isoTwo.declarationKind == this.declarationKind && isoTwo.declaration == this.declaration;

            }

            public override int GetHashCode()
            {
                // Hashes only the string. Keys that differ only in kind land in the same bucket,
                // and Equals tells them apart.
                return this.declaration.GetHashCode();
            }
        }
    }
}
