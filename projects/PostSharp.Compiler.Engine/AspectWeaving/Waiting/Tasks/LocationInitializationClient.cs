using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public sealed partial class AspectInfrastructureTask
    {
        partial class LocationInitializationClient
        {
            /// <summary>
            /// A client that calls, from the instance constructors, the <c>OnInstanceInitialized</c> method of a field
            /// (or of the backing field of a property, <paramref name="isProperty"/>), before the aspects are
            /// instantiated and initialized. The clients of one type are ordered as their fields are declared.
            /// </summary>
            public LocationInitializationClient( FieldDefDeclaration field, bool isProperty, MethodDefDeclaration onInitializedMethod )
            {
                this.onInitializedMethod = onInitializedMethod;
                this.dependencies = new[] { staticDependency };

                int ordinal = 0;
                foreach ( FieldDefDeclaration candidate in field.DeclaringType.Fields )
                {
                    if ( candidate == field )
                    {
                        break;
                    }

                    ordinal++;
                }

                this.priority = ordinal;
            }
        }
    }
}
