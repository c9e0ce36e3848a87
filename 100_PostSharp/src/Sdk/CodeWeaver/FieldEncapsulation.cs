using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Represents the encapsulation of a field: a combination of a <see cref="FieldDeclaration"/>
    /// declaration and a <see cref="MethodDeclaration"/> declarations of its get and set methods.
    /// </summary>
    public sealed class FieldEncapsulation
    {
        /// <summary>
        /// Arguments are stored without checks, so either accessor may be null. Field and GetMethod
        /// stay fixed; SetMethod and Property can be assigned later, only from inside this
        /// assembly.
        /// </summary>
        internal FieldEncapsulation(FieldDefDeclaration field, MethodDefDeclaration getMethod, MethodDefDeclaration setMethod)
        {
            Field = field;
            GetMethod = getMethod;
            // Property is not set here and stays null until it is assigned internally.
            SetMethod = setMethod;
        }

#pragma warning disable CS0067

        /// <summary>
        /// Event raised when the encapsulation changes.
        /// </summary>
        [Obsolete("No replacement", true)]
        public event EventHandler Changed;
#pragma warning restore CS0067


        /// <summary>
        /// Gets the <see cref="FieldDeclaration"/> representing the field.
        /// </summary>
        public FieldDefDeclaration Field { get; }

        /// <summary>
        /// Gets the <see cref="MethodDeclaration"/> of the get method, if any, or null otherwise.
        /// </summary>
        public MethodDefDeclaration GetMethod { get; }

        /// <summary>
        /// Gets the <see cref="MethodDeclaration"/> of the set method, if any, or null otherwise.
        /// </summary>
        public MethodDefDeclaration SetMethod { get; internal set; }

        /// <summary>
        /// Gets the <see cref="PropertyDeclaration"/> of the property that owns this encapsulation.
        /// </summary>
        public PropertyDeclaration Property { get; internal set; }
    }
}
