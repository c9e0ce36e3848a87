using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// Custom modifier specification. This is comparable to the C# <c>modreq</c> and <c>modopt</c>
    /// keywords.
    /// </summary>
    public struct CustomModifier : IEquatable<CustomModifier>
    {
        /// <summary>
        /// Mutable struct: setting Required or Type on a copy leaves the original unchanged.
        /// </summary>
        private bool required;
        private ITypeSignatureInternal type;

        /// <summary>
        /// Initializes a new <see cref="CustomModifier"/>.
        /// </summary>
        /// <param name="required">If the custom modifier is required, this parameter should be true.</param>
        /// <param name="type">Type of the custom modifier.</param>
        public CustomModifier( bool required, ITypeSignature type )
        {
            this.required = required;
            // The signature must implement ITypeSignatureInternal or the cast throws; null passes
            // through.
            this.type = (ITypeSignatureInternal) type;
        }


        /// <summary>
        /// Gets or sets a value indicating whether this custom modifier is required (true) or optional (false).
        /// </summary>
        public bool Required
        {
            get { return required; }
            set { required = value; }
        }

        /// <summary>
        /// Gets or sets type that is actually used as a custom modifier.
        /// </summary>
        public ITypeSignature Type
        {
            get { return type; }
            set { type = (ITypeSignatureInternal) value; }
        }


        /// <summary>
        /// Translates the current <see cref="CustomModifier"/> to another object model, if necessary.
        /// </summary>
        /// <param name="targetModule">Target module.</param>
        /// <returns>The same <see cref="CustomModifier"/> if it is contained in the <paramref name="targetModule"/>,
        /// or a translation in the <paramref name="targetModule"/> if the <see cref="CustomModifier"/>
        /// is *not* contained in the <paramref name="targetModule"/>.</returns>
        public CustomModifier Translate( ModuleDeclaration targetModule )
        {
            // Returns a copy of this value when the type already lives in the target module.
            if ( targetModule == type.Module )
                return this;

            return new CustomModifier( required, type.TranslateType( targetModule ) );
        }


        #region Equality

        /// <inheritdoc />
        public override bool Equals( object obj )
        {
            if ( obj is CustomModifier )
            {
                CustomModifier other = (CustomModifier) obj;
                return this.Equals( other );
            }
            else
            {
                return false;
            }
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashing uses only the type, so required and optional modifiers of one type share a
            // hash but compare unequal.
            return this.type.GetHashCode();
        }

        /// <inheritdoc />
        public bool Equals( CustomModifier other )
        {
            // Type must be set; equality and hashing both dereference it.
            return this.required == other.required && this.type.Equals( other.type );
        }

        /// <inheritdoc />
        public static bool operator ==( CustomModifier left, CustomModifier right )
        {
            return left.Equals( right );
        }

        /// <inheritdoc />
        public static bool operator !=( CustomModifier left, CustomModifier right )
        {
            return !( left == right );
        }

        #endregion
    }
}
