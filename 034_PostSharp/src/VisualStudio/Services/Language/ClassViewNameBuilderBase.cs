using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Provides methods to build the name of a code declaration in the same way as it appears in the Class View.
    /// </summary>
    internal abstract class ClassViewNameBuilderBase
    {
        /// <summary>
        /// Gets a dictionary mapping an operator semantic to its language-specific symbol.
        /// </summary>
        protected abstract ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol { get; }

        /// <summary>
        /// Gets a dictionary mapping the .Net type name of a well-known type to its direct language-specific alias.
        /// </summary>
        protected abstract ImmutableDictionary<string, string> DirectTypeAliases { get; }

        private static readonly char[] typeNameTokens = new char[] { ',', '<', '>', ' ', '[', ']', '*', '&', '?' };

        protected static readonly char[] Parenthesis = new[] { '(', ')' };

        protected abstract Regex PropertyBackingFieldRegex { get; }

        /// <summary>
        /// Builds the name of a code <see cref="DeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public virtual void BuildClassViewName(StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options)
        {
            switch (declaration.Kind)
            {
                case DeclarationKind.Accessor:
                    this.BuildClassViewName(stringBuilder, (AccessorDeclarationInfo) declaration, options);
                    break;

                case DeclarationKind.Constructor:
                    this.BuildClassViewName(stringBuilder, (ConstructorDeclarationInfo) declaration, options);
                    break;

                case DeclarationKind.Property:
                    this.BuildClassViewName(stringBuilder, (PropertyDeclarationInfo) declaration, options);
                    break;

                case DeclarationKind.Event:
                    this.BuildClassViewName(stringBuilder, (EventDeclarationInfo) declaration, options);
                    break;

                case DeclarationKind.Method:
                    this.BuildClassViewName(stringBuilder, (MethodDeclarationInfo) declaration, options);
                    break;

                case DeclarationKind.Type:
                    this.BuildClassViewName(stringBuilder, (TypeDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Field:
                    this.BuildClassViewName(stringBuilder, (FieldDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Parameter:
                    this.BuildClassViewName(stringBuilder, (ParameterDeclarationInfo)declaration, options);
                    break;

                case DeclarationKind.Operator:
                    this.BuildClassViewName(stringBuilder, (OperatorDeclarationInfo)declaration, options);
                    break;

                default:
                    stringBuilder.Append(declaration.FullName);
                    break;
            }
        }

        /// <summary>
        /// Builds the name of a code <see cref="ConstructorDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options);

        protected abstract string GetAccessorName(AccessorDeclarationInfo accessor);

        /// <summary>
        /// Builds the name of a code <see cref="OperatorDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public abstract void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options);

        public virtual void BuildClassViewName(StringBuilder stringBuilder, ParameterDeclarationInfo parameter, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, parameter.ParentMethod, options);
            stringBuilder.Append('.');
            stringBuilder.Append(parameter.ParameterName);
        }

        public virtual void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, accessor.ParentMember, options);
            stringBuilder.Append('.');
            stringBuilder.Append(this.GetAccessorName(accessor));
        }

        /// <summary>
        /// Builds the name of a code <see cref="PropertyDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public virtual void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, property.DeclaringType, options);
            stringBuilder.Append('.');

            this.BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
            this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, Parenthesis);
        }

        /// <summary>
        /// Builds the name of a code <see cref="EventDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public virtual void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, @event.DeclaringType, options);
            stringBuilder.Append('.');

            this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
        }

        /// <summary>
        /// Builds the name of a code <see cref="MethodDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public virtual void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, method.DeclaringType, options);
            stringBuilder.Append('.');

            var memberName = method.MemberName;
            
            if ((options & ClassViewNameOptions.AddSpace) != 0)
            {
                memberName = memberName.Replace(",", ", ");

            }
            this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);

            this.BuildClassViewParameterName(stringBuilder, method.GetParameters(), options | ClassViewNameOptions.ForceParenthesis, Parenthesis);
        }

        /// <summary>
        /// Builds the name of a code <see cref="TypeDeclarationInfo"/> in the same language as it appears in the Class View.
        /// </summary>
        public virtual void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options)
        {
            this.BuildClassViewTypeName(stringBuilder, type.FullName, options, this.DirectTypeAliases);
        }

        public void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
        {
            this.BuildClassViewName(stringBuilder, field.DeclaringType, options);
            stringBuilder.Append('.');
            var match = this.PropertyBackingFieldRegex.Match(field.MemberName);
            if (match.Success)
            {
                stringBuilder.Append(match.Groups["property"].Value);
            }
            else
            {
                stringBuilder.Append(field.MemberName);
            }
        }

        /// <summary>
        /// Builds the name of the type in the same language as it appears in the Class View.
        /// </summary>
        protected virtual void BuildClassViewTypeName(StringBuilder stringBuilder, string typeName, ClassViewNameOptions options, ImmutableDictionary<string, string> typeAliases)
        {
            int pos = 0, lastPos = 0;
            
            while (pos < typeName.Length)
            {
                pos = typeName.IndexOfAny(typeNameTokens, pos);
                char token;

                if (pos >= 0)
                {
                    token = typeName[pos];
                }
                else
                {
                    pos = typeName.Length;
                    token = '\0';
                }

                if (!(token == ' ' && ((options & ClassViewNameOptions.RemoveSpace)) != 0))
                {
                    string typeToken = typeName.Substring(lastPos, (pos - lastPos));

                    var tokenWrriten = false;
                    string alias;
                    if (((options & ClassViewNameOptions.IgnoreTypeAliases) == 0) && (typeAliases.TryGetValue(typeToken, out alias)))
                    {
                        stringBuilder.Append(alias);
                        tokenWrriten = true;
                    }

                    if (!tokenWrriten)
                    {
                        if ((options & ClassViewNameOptions.IgnoreNamespaces) == 0)
                        {
                            stringBuilder.Append(typeToken);
                        }
                        else
                        {
                            string namespaceName, typenameWithoutNamespace;
                            NameUtils.SplitDottedName(typeToken, out namespaceName, out typenameWithoutNamespace);
                            stringBuilder.Append(typenameWithoutNamespace);
                        }
                    }

                    if (token == ',' && (options & ClassViewNameOptions.SpaceAfterGenericParameter) != 0)
                    {
                        stringBuilder.Append(", ");
                    }
                    else if (token != '\0')
                    {
                        stringBuilder.Append(token);
                    }
                }
                pos++;
                lastPos = pos;
            }
        }

        protected virtual void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
        {
            // ReSharper disable once SimplifyConditionalTernaryExpression
            if (parameters == null || (parameters.Length == 0 && ((options & ClassViewNameOptions.ForceParenthesis) == 0) || (options & ClassViewNameOptions.IgnoreParameters) != 0))
                return;

            stringBuilder.Append(parenthesis[0]);

            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0)
                    stringBuilder.Append(", ");

                this.BuildClassViewTypeName(stringBuilder, parameters[i], options, this.DirectTypeAliases);
            }

            stringBuilder.Append(parenthesis[1]);
        }

        protected void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
        {
            // ReSharper disable once SimplifyConditionalTernaryExpression
            if ((options & ClassViewNameOptions.IgnoreDeclaringTypeOfMember) == 0 && !string.IsNullOrEmpty(interfaceName))
            {
                this.BuildClassViewTypeName(stringBuilder, interfaceName, options, this.DirectTypeAliases);
                stringBuilder.Append('.');
            }
            stringBuilder.Append(memberName);
        }
    }
}
