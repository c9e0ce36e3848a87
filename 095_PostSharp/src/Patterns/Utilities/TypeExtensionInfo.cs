/*
 * Pairs an extension with the object type it applies to and a flag for generic registration, and
 * leaves overwrite decisions to TypeExtensionFactory.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Reflection;
    using System;
    using System.Diagnostics.Contracts;
    using System.Security;

    [ExplicitCrossPackageInternal]
    struct TypeExtensionInfo<T>
        where T : class
    {
        /// <summary>
        /// Calling this() first initializes every field, which lets the auto-property setters run
        /// inside the struct constructor.
        /// </summary>
        internal TypeExtensionInfo(T extension, Type objectType, bool isGeneric)
            : this()
        {
            this.Extension = extension;
            this.ObjectType = objectType;
            this.IsGeneric = isGeneric;
        }

        public T Extension { get; private set; }

        public Type ObjectType { get; private set; }

        public bool IsGeneric { get; private set; }

        /// <summary>
        /// Passes this entry's type and flag first and the other entry's second to the factory's
        /// static rule.
        /// </summary>
        public bool ShouldOverwrite(TypeExtensionInfo<T> typeExtension)
        {
            return TypeExtensionFactory<T>.ShouldOverwrite(this.ObjectType, this.IsGeneric, typeExtension.ObjectType, typeExtension.IsGeneric);
        }
    }
}
