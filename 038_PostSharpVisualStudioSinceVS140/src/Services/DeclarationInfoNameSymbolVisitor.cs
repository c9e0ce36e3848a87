/*
 * Builds a dotted text name for a Roslyn symbol by visiting it recursively and appending every
 * piece to one shared StringBuilder, which ToString returns. Types are written with their
 * namespace or containing-type prefix and any generic arguments in angle brackets. Members are
 * written as containing type, dot and name, with parameter types in parentheses. The builder is
 * never cleared here, so each visit adds to the text already built.
 */
using Microsoft.CodeAnalysis;

using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Linq;
using System.Text;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    /// <summary>
    /// The visitor to build type name of declaration using his symbol.
    /// </summary>
    [ThreadAffine]
    public class DeclarationInfoNameSymbolVisitor : SymbolVisitor
    {
        /// <summary>
        /// Every Visit override appends to this buffer.
        /// </summary>
        [Reference]
        private readonly StringBuilder builder = new StringBuilder(128);

        public override void VisitNamedType(INamedTypeSymbol symbol)
        {
            // Nested types visit the containing type first, so outer names come before inner ones,
            // as in N.Outer.Inner.
            if (symbol.ContainingType != null)
            {
                Visit(symbol.ContainingType);
                builder.Append('.');
            }
            else if (symbol.ContainingNamespace != null && !symbol.ContainingNamespace.IsGlobalNamespace && symbol.ContainingNamespace != null)
                builder.Append(symbol.ContainingNamespace.ToString()).Append('.');

            builder.Append(symbol.Name);

            // TypeArguments holds whatever the symbol carries: type parameters such as T, or
            // concrete types such as System.Int32.
            if (symbol.IsGenericType)
                VisitTypeParameters(symbol.TypeArguments);
        }

        void VisitTypeParameters(System.Collections.Generic.IEnumerable<ISymbol> parameters)
        {
            if (parameters != null && parameters.Any())
            {
                builder.Append('<');
                // The separator ignores its argument and writes a bare comma, so List<K,V> has no
                // space.
                IterativeVisit(parameters, (s) => builder.Append(","));
                builder.Append('>');
            }
        }

        void IterativeVisit<T>(System.Collections.Generic.IEnumerable<T> collection, Action<ISymbol> separationAction)
            where T : ISymbol
        {
            // The first element is visited with no separator. Each later element gets the
            // separator first, so separators only appear between elements. An empty collection
            // writes nothing.
            var enumerator = collection.GetEnumerator();
            if (!enumerator.MoveNext())
                return;

            while (true)
            {
                Visit(enumerator.Current);

                if (!enumerator.MoveNext())
                    break;
                else
                    separationAction(enumerator.Current);
            }
        }

        public override void VisitArrayType(IArrayTypeSymbol symbol)
        {
            Visit(symbol.ElementType);
            // Rank minus one commas go between the brackets: rank 1 gives [] and rank 2 gives [,].
            builder.Append('[').Append(',', symbol.Rank - 1).Append(']');
            base.VisitArrayType(symbol);
        }

        public override void VisitDynamicType(IDynamicTypeSymbol symbol)
        {
            // dynamic is written as System.Object.
            builder.Append(typeof(object).FullName);
        }

        public override void VisitMethod(IMethodSymbol symbol)
        {
            Visit(symbol.ContainingType);
            builder.Append('.').Append(symbol.Name);
            if (symbol.TypeParameters.Any())
                VisitTypeParameters(symbol.TypeParameters);

            // A method with no parameters gets no parentheses at all, only N.C.M.
            VisitParameters(symbol.Parameters, ", ");

            // Conversion operators are told apart by return type, so it is appended after '~', as
            // in N.C.op_Implicit(N.A)~N.B.
            if (symbol.MethodKind == MethodKind.Conversion && symbol.ReturnType != null)
            {
                builder.Append('~');
                Visit(symbol.ReturnType);
            }
        }

        void VisitParameters(System.Collections.Generic.IEnumerable<IParameterSymbol> parameters, string separator)
        {
            if (parameters != null && parameters.Any())
            {
                builder.Append('(');
                IterativeVisit(parameters, (_) => builder.Append(separator));
                builder.Append(')');
            }
        }

        public override void VisitParameter(IParameterSymbol symbol)
        {
            // Only ref and out get a prefix; any other RefKind writes just the type.
            switch (symbol.RefKind)
            {
                case RefKind.Ref:
                    builder.Append("ref "); break;
                case RefKind.Out:
                    builder.Append("out "); break;
            }
            Visit(symbol.Type);
        }

        public override void VisitPointerType(IPointerTypeSymbol symbol)
        {
            Visit(symbol.PointedAtType);
            builder.Append('*');
        }

        public override void VisitField(IFieldSymbol symbol)
        {
            Visit(symbol.ContainingType);
            builder.Append('.');
            builder.Append(symbol.Name);
        }

        public override void VisitEvent(IEventSymbol symbol)
        {
            Visit(symbol.ContainingType);
            builder.Append('.');
            builder.Append(symbol.Name);
        }

        public override void VisitProperty(IPropertySymbol symbol)
        {
            Visit(symbol.ContainingType);
            builder.Append('.');
            if (symbol.Parameters.Any())
            {
                // An indexer named this[] is written as Item, as in N.C.Item(System.Int32).
                string name = symbol.Name.Equals("this[]", StringComparison.Ordinal) ? "Item" : symbol.Name;
                builder.Append(name);
                VisitParameters(symbol.Parameters, ", ");
            }
            else
                builder.Append(symbol.Name);
        }

        public override void VisitTypeParameter(ITypeParameterSymbol symbol)
        {
            // Only the bare name is written, such as T, with no owner prefix.
            builder.Append(symbol.Name);
        }

        public override string ToString()
        {
            return builder.ToString();
        }
    }
}
