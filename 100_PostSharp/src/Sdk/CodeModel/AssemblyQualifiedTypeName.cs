using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A structure containing the local name of a type and an assembly name.
    /// We use this instead of <see cref="System.Type"/> because <see cref="System.Type"/> requires the
    /// availability of the declaring assembly, something that is not always available in PostSharp in particular
    /// when we had no binding context.
    /// </summary>
    public struct AssemblyQualifiedTypeName : IEquatable<AssemblyQualifiedTypeName>
    {
        /// <summary>
        /// Local name of the type (as in <see cref="System.Type.FullName"/>).
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// Gets the strong name of the assembly hosting the type.
        /// </summary>
        public IAssemblyName AssemblyName { get; }


        /// <summary>
        /// Initializes a new <see cref="AssemblyQualifiedTypeName"/> structure.
        /// </summary>
        /// <param name="typeName">Local name of the type (as in <see cref="System.Type.FullName"/>).</param>
        /// <param name="assemblyName">Strong name of the assembly hosting the type.</param>
        public AssemblyQualifiedTypeName( string typeName, IAssemblyName assemblyName )
        {
            this.AssemblyName = assemblyName;
            this.TypeName = typeName;
        }

        /// <summary>
        /// Initializes a new <see cref="AssemblyQualifiedTypeName"/> structure.
        /// </summary>
        /// <param name="assemblyQualifiedTypeName">Assembly-qualified type name.</param>
        public AssemblyQualifiedTypeName(string assemblyQualifiedTypeName, BindingContext context)
        {
            string typeName;
            string assemblyName;
            ReflectionHelper.ParseAssemblyQualifiedTypeName(assemblyQualifiedTypeName, out typeName, out assemblyName);
            if (assemblyName == null)
                throw new AssertionFailedException( "The type name '" + assemblyQualifiedTypeName + "' is not an assembly-qualified type name." );

            if (NameParser.IsTypeSignature(typeName))
                throw new AssertionFailedException("The type name is a type signature.");

            this.TypeName = typeName;
            this.AssemblyName = AssemblyNameWrapper.GetWrapper(assemblyName, context);
        }

        /// <summary>
        /// Initializes a new <see cref="AssemblyQualifiedTypeName"/> structure.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="assemblyName">Name of the assembly.</param>
        public AssemblyQualifiedTypeName(string typeName, string assemblyName, BindingContext context)
            : this(typeName,  AssemblyNameWrapper.GetWrapper(assemblyName, context))
        {
        }


        /// <summary>
        /// Initializes a new <see cref="AssemblyQualifiedTypeName"/> structure.
        /// </summary>
        /// <param name="type">A type.</param>
        public AssemblyQualifiedTypeName(INamedType type)
            : this(type.Name, type.DeclaringAssembly)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the current structure is empty.
        /// </summary>
        public bool IsNull
        {
            get { return TypeName == null; }
        }

        /// <summary>
        /// Gets a null instance of the <see cref="AssemblyQualifiedTypeName"/> structure.
        /// </summary>
        public static AssemblyQualifiedTypeName Null
        {
            get { return new AssemblyQualifiedTypeName(); }
        }

        /// <summary>
        /// Converts a <see cref="System.Type"/> to a <see cref="AssemblyQualifiedTypeName"/>.
        /// </summary>
        /// <param name="type">A type.</param>
        /// <returns>A <see cref="AssemblyQualifiedTypeName"/>.</returns>
        public static explicit operator AssemblyQualifiedTypeName( Type type )
        {
            return new AssemblyQualifiedTypeName(type.FullName, AssemblyNameWrapper.GetWrapper(type.Assembly));
        }

        /// <summary>
        /// Determines whether the specified <see cref="AssemblyQualifiedTypeName"/> is equal to the current <see cref="AssemblyQualifiedTypeName"/>.
        /// </summary>
        /// <param name="other">The <see cref="AssemblyQualifiedTypeName"/> to compare with the current <see cref="AssemblyQualifiedTypeName"/>.</param>
        /// <returns>
        /// true if the specified <see cref="AssemblyQualifiedTypeName"/> is equal to the current <see cref="AssemblyQualifiedTypeName"/>;
        /// otherwise, false.
        /// </returns>
        public bool Equals(AssemblyQualifiedTypeName other)
        {
            return AssemblyComparer.GetInstance().Equals(AssemblyName, other.AssemblyName) && string.Equals(TypeName, other.TypeName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current <see cref="AssemblyQualifiedTypeName"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="AssemblyQualifiedTypeName"/>.</param>
        /// <returns>
        /// true if the specified <see cref="System.Object"/> is equal to the current <see cref="AssemblyQualifiedTypeName"/>;
        /// otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is AssemblyQualifiedTypeName && Equals((AssemblyQualifiedTypeName)obj);
        }

        /// <summary>
        /// Returns a hash code for this value.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((AssemblyName != null ? AssemblyComparer.GetInstance().GetHashCode(AssemblyName) : 0) * 397) ^ (TypeName != null ? TypeName.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Determines whether two <see cref="AssemblyQualifiedTypeName"/> instances have the same value.
        /// </summary>
        /// <param name="left">The left term in the comparison.</param>
        /// <param name="right">The right term in the comparison.</param>
        /// <returns>
        /// true if the value of <paramref name="left"/> is the same as the value of <paramref name="right"/>; otherwise, false.
        /// </returns>
        public static bool operator ==(AssemblyQualifiedTypeName left, AssemblyQualifiedTypeName right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Determines whether two <see cref="AssemblyQualifiedTypeName"/> instances do not have the same value.
        /// </summary>
        /// <param name="left">The left term in the comparison.</param>
        /// <param name="right">The right term in the comparison.</param>
        /// <returns>
        /// true if the value of <paramref name="left"/> is different from the value of <paramref name="right"/>; otherwise, false.
        /// </returns>
        public static bool operator !=(AssemblyQualifiedTypeName left, AssemblyQualifiedTypeName right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            if (IsNull)
            {
                return "null";
            }

            if ( this.TypeName.IndexOfAny(braces) != -1 )
            {
                return this.TypeName.Replace("{", "{{").Replace("}", "}}") + ", " + AssemblyName.GetFullName() + ", Context=" + AssemblyName.BindingContext;
            }
            else
            {
                return this.TypeName + ", " + AssemblyName.GetFullName() + ", Context=" + AssemblyName.BindingContext;
            }
        }

        private static readonly char[] braces = { '}', '{' };
    }



}
