using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    partial class GenericParameterDeclaration
    {
        /// <summary>
        /// Determines whether <paramref name="argument"/> satisfies the special constraints of the parameter
        /// (<c>class</c>: no value type; <c>struct</c>: a value type). An argument whose kind is unknown passes.
        /// </summary>
        internal bool IsValidArgument( ITypeSignature argument )
        {
            bool? isValueType = argument.IsValueTypeSafe();

            if ( ( this.Attributes & GenericParameterAttributes.ReferenceTypeConstraint ) != 0 && isValueType == true )
            {
                return false;
            }

            if ( ( this.Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint ) != 0 && isValueType == false )
            {
                return false;
            }

            return true;
        }
    }
}
