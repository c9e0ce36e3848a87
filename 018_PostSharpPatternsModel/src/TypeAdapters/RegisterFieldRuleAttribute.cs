using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Custom attribute, to be applied at the assembly level, used to register a <see cref="FieldRule"/>
    /// customizing the classification of fields as reference or aggregate.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class RegisterFieldRuleAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterFieldRuleAttribute"/> class.
        /// </summary>
        /// <param name="fieldRuleType">Type of the field rule (a non-abstract type that can be instantiated
        /// with a public default constructor and derives from <see cref="FieldRule"/>).</param>
        /// <exception cref="ArgumentNullException"><paramref name="fieldRuleType"/> is <b>null</b>.</exception>
        public RegisterFieldRuleAttribute( Type fieldRuleType )
        {
            // The type is only checked for null here; that it derives from FieldRule and has a
            // default constructor is checked later, when ScanAssemblyCore casts and instantiates
            // it.
            if ( fieldRuleType == null )
            {
                throw new ArgumentNullException( "fieldRuleType" );
            }

            // ScanAssemblyCore creates one instance of this type each time it scans the assembly.
            this.FieldRuleType = fieldRuleType;
        }

        /// <summary>
        /// Gets the type of the field rule (a non-abstract type that can be instantiated
        /// with a public default constructor and derives from <see cref="FieldRule"/>).
        /// </summary>
        public Type FieldRuleType { get; private set; }
    }
}
