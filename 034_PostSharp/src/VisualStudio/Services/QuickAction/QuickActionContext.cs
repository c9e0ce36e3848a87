/*
 * Gives contexts constructors and value equality. Two contexts are equal when their declaration
 * kind and context kind match and their code elements have the same full name under ordinal
 * comparison. Project, Solution and Cache play no part. GetHashCode mixes the same three values,
 * so it stays consistent with Equals.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using System;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public abstract partial class QuickActionContext : 
        IEquatable<QuickActionContext>
    {
        /// <summary>
        /// Chains to the parameterless constructor first, so the lazy declaring-type context is
        /// already set up.
        /// </summary>
        protected QuickActionContext(MulticastTargets declarationKind, [Required] ICodeElement codeElement, QuickActionEvaluationCache cache)
            : this()
        {
            this.CodeElement = codeElement;
            this.DeclarationKind = declarationKind;
            this.ContextKind = QuickActionContextKind.Declaration;
            this.Cache = cache;
        }


        protected QuickActionContext()
        {
            // Only the delegate is stored here, and the virtual call runs later.
            this.declaringTypeContext = new Lazy<QuickActionContext>(this.GetDeclaringTypeContext);
        }

        public bool Equals(QuickActionContext other)
        {
            if (other == null) { return false; }

            if (this.DeclarationKind != other.DeclarationKind || this.ContextKind != other.ContextKind) { return false; }

            // A missing code element never matches, even when both sides lack one.
            if (CodeElement == null || other.CodeElement == null) { return false; }

            return this.CodeElement.FullName.Equals(other.CodeElement.FullName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }

            QuickActionContext other = obj as QuickActionContext;
            if (other == null) { return false; }

            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 23 + this.DeclarationKind.GetHashCode();
            hash = hash * 23 + this.ContextKind.GetHashCode();
            if (this.CodeElement != null)
            {
                // Ordinal string hashing fits the ordinal comparison in Equals, so contexts that
                // compare equal give the same hash.
                hash = (hash * 23) + this.CodeElement.FullName.GetHashCode();
            }

            return hash;
        }
    }
}
