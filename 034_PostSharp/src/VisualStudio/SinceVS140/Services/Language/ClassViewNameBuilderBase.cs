/*
 * Renders declarations as Class View display names, writing into a StringBuilder the caller
 * supplies. The general overload dispatches on the declaration kind to a typed overload. Members
 * first render their declaring type, then '.', then their own name; parameters and accessors first
 * render their parent. Type names are cut at generic, array, pointer, nullable and separator
 * characters, so each segment can be aliased or stripped of its namespace. Option flags control
 * aliases, namespaces, spacing and parentheses. Subclasses supply the alias table, accessor names,
 * the backing-field pattern and the constructor and operator forms.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;


namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    /// <summary>
    /// Language-neutral base: derived builders fill in the abstract members with their own syntax.
    /// </summary>
    internal abstract class ClassViewNameBuilderBase
    {
        protected abstract ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol { get; }

        /// <summary>
        /// Keyed by a whole type-name segment as cut by BuildClassViewTypeName. The value replaces
        /// that segment unless IgnoreTypeAliases is set.
        /// </summary>
        protected abstract ImmutableDictionary<string, string> DirectTypeAliases { get; }

        /// <summary>
        /// Delimiters at which type names are cut. Each delimiter is copied to the output, so only
        /// the text between them is aliased or shortened.
        /// </summary>
        private static readonly char[] typeNameTokens = new[] { ',', '<', '>', ' ', '[', ']', '*', '&', '?' };

        /// <summary>
        /// Passed as the parenthesis argument: index 0 opens the parameter list and index 1 closes
        /// it.
        /// </summary>
        protected static readonly char[] Parenthesis = new[] { '(', ')' };

        /// <summary>
        /// Must define a group named "property". A field name that matches is shown as that group's
        /// text instead of its own name.
        /// </summary>
        protected abstract Regex PropertyBackingFieldRegex { get; }

        public abstract void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options);

        protected abstract string GetAccessorName(AccessorDeclarationInfo accessor);

        public abstract void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options);

        #region General

        /// <summary>
        /// Casts to the typed overload for Kind, so Kind must agree with the object's runtime type
        /// or the cast throws. Unknown kinds fall back to FullName unchanged.
        /// </summary>
        public virtual void BuildClassViewName( StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options )
        {
            switch ( declaration.Kind )
            {

                case DeclarationKind.Accessor:
                    this.BuildClassViewName( stringBuilder, (AccessorDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Constructor:
                    this.BuildClassViewName( stringBuilder, (ConstructorDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Property:
                    this.BuildClassViewName( stringBuilder, (PropertyDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Event:
                    this.BuildClassViewName( stringBuilder, (EventDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Method:
                    this.BuildClassViewName( stringBuilder, (MethodDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Type:
                    this.BuildClassViewName( stringBuilder, (TypeDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Field:
                    this.BuildClassViewName( stringBuilder, (FieldDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Parameter:
                    this.BuildClassViewName( stringBuilder, (ParameterDeclarationInfo) declaration, options );
                    break;

                case DeclarationKind.Operator:
                    this.BuildClassViewName( stringBuilder, (OperatorDeclarationInfo) declaration, options );
                    break;

                default:
                    stringBuilder.Append( declaration.FullName );
                    break;
            }
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, ParameterDeclarationInfo parameter, ClassViewNameOptions options )
        {
            // The cast to DeclarationInfo selects the general overload, so the parent is
            // dispatched again by its Kind. A parameter x thus yields the method's full Class View
            // name followed by ".x".
            this.BuildClassViewName( stringBuilder, (DeclarationInfo) parameter.ParentMethod, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( parameter.ParameterName );
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options )
        {
            // Dispatches through the general overload for the member that owns the accessor, so
            // the result is that member's full name. The accessor's own text comes from the
            // subclass.
            this.BuildClassViewName( stringBuilder, (DeclarationInfo) accessor.ParentMember, options );
            stringBuilder.Append( '.' );
            stringBuilder.Append( this.GetAccessorName( accessor ) );
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
        {
            this.BuildClassViewName( stringBuilder, property.DeclaringType, options );
            stringBuilder.Append( '.' );
            BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
            // ForceParenthesis is not set here, so a property with no parameters gets no list.
            // Only properties that report parameters show one.
            BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, Parenthesis);
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options )
        {
            this.BuildClassViewName( stringBuilder, @event.DeclaringType, options );
            stringBuilder.Append( '.' );
            this.BuildClassViewMemberName( stringBuilder, @event.MemberName, @event.InterfaceName, options );
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
        {
            this.BuildClassViewName( stringBuilder, method.DeclaringType, options );
            stringBuilder.Append( '.' );

            // When options.AddSpace is specified, a space is added after each comma of the member name,
            //  e.g. "Select<T, TResult>".

            string memberName = method.MemberName;
            if ( (options & ClassViewNameOptions.AddSpace) != 0 )
            {
                memberName = memberName.Replace( ",", ", " );
            }


            this.BuildClassViewMemberName( stringBuilder, memberName, method.InterfaceName, options );
            // ForceParenthesis makes a parameterless method still end in "()", unlike a property.
            this.BuildClassViewParameterName( stringBuilder, method.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, Parenthesis );
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options )
        {
            // The full type name goes through the tokenizer with DirectTypeAliases, so generic
            // arguments nested inside it are aliased too.
            this.BuildClassViewTypeName( stringBuilder, type.FullName, options, DirectTypeAliases );
        }

            
        public void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, field.DeclaringType, options);
            stringBuilder.Append('.');
            // When the subclass pattern matches, the field is shown under the captured property
            // name; otherwise its own member name is used.
            Match match = this.PropertyBackingFieldRegex.Match(field.MemberName);
            if (match.Success)
            {
                stringBuilder.Append(match.Groups["property"].Value);
            }
            else
            {
                stringBuilder.Append(field.MemberName);
            }
        }

        #endregion

        /// <summary>
        /// Walks from one delimiter to the next. For each segment it writes an alias, the full
        /// segment, or only the name part, then writes the delimiter. Example: "A.B&lt;C,D&gt;"
        /// with SpaceAfterGenericParameter writes "A.B", "&lt;", "C", ", ", "D", "&gt;", giving
        /// "A.B&lt;C, D&gt;". With IgnoreNamespaces, the first segment is replaced by the name part
        /// SplitDottedName returns for "A.B".
        /// </summary>
        protected virtual void BuildClassViewTypeName(StringBuilder stringBuilder, string typeName, ClassViewNameOptions options, ImmutableDictionary<string, string> typeAliases)
        {
            int i = 0;
            int start = 0;

            // A name ending in a delimiter leaves the loop once i steps past the end, so no
            // trailing segment is written after it.
            while (i < typeName.Length)
            {
                i = typeName.IndexOfAny(typeNameTokens, i);
                char c;
                // No delimiter remains: the rest of the string is the last segment, and '\0'
                // records that no delimiter follows it.
                if (i < 0)
                {
                    i = typeName.Length;
                    c = '\0';
                }
                else
                {
                    c = typeName[i];
                }

                // If we have to remove spaces, we just ignore the space.
                if (c != ' ' || (options & ClassViewNameOptions.RemoveSpace) == 0)
                {
                    // The segment runs from just after the previous delimiter up to the current
                    // one. After adjacent delimiters such as "]]", it is empty.
                    string type = typeName.Substring( start, i - start );
                    bool append = false;

                    // Can we use an alias?
                    if ( (options & ClassViewNameOptions.IgnoreTypeAliases) == 0 && typeAliases.TryGetValue( type, out string alias ) )
                    {
                        stringBuilder.Append( alias );
                        append = true;
                    }

                    if ( !append )
                    {
                        // Namespaces omitted?
                        if ( (options & ClassViewNameOptions.IgnoreNamespaces) == 0 )
                        {
                            stringBuilder.Append(type);
                        }
                        else
                        {
                            NameUtils.SplitDottedName(type, out string ns, out string name);
                            stringBuilder.Append(name);
                        }
                    }

                    // Space required after generic parameters ?
                    if (c == ',' && (options & ClassViewNameOptions.SpaceAfterGenericParameter) != 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    else
                    {
                        // Skips the end-of-string sentinel so that no NUL character is written.
                        if (c != '\0')
                        {
                            stringBuilder.Append(c);
                        }
                    }
                }

                // Steps past the delimiter, or past the end, so the next search and the next
                // segment start after it. With RemoveSpace, a space is dropped together with the
                // segment before it; that segment is empty when the space follows a delimiter such
                // as ','.
                i++;
                start = i;

            }
        }

        protected virtual void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
        {
            // IgnoreParameters wins even over ForceParenthesis. A null array writes nothing.
            if (parameters == null || (parameters.Length == 0 && (options & ClassViewNameOptions.ForceParenthesis) == 0) || (options & ClassViewNameOptions.IgnoreParameters) != 0)
                return;

            stringBuilder.Append(parenthesis[0]);

            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                    stringBuilder.Append(", ");
                // Each parameter type goes through the same tokenizer, so flags such as
                // IgnoreNamespaces also shorten parameter types. Example: ["A.X","B"] gives "(A.X,
                // B)" when neither is aliased and no flags are set.
                this.BuildClassViewTypeName(stringBuilder, parameters[i], options, this.DirectTypeAliases);
            }

            stringBuilder.Append(parenthesis[1]);
        }

        protected void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
        {
            // Explicit interface implementations get the interface type as a prefix, e.g.
            // "IFoo.Bar", unless IgnoreDeclaringTypeOfMember is set. A null or empty interface
            // name adds nothing.
            if ((options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember) == 0 && !string.IsNullOrEmpty(interfaceName))
            {
                this.BuildClassViewTypeName(stringBuilder, interfaceName, options, this.DirectTypeAliases);
                stringBuilder.Append('.');
            }

            stringBuilder.Append(memberName);
        }
    }
}
