/*
 * Compares serialization types by value rather than by identity. Equals returns true for the same
 * reference or two nulls, false when only one is null, and otherwise defers to CheckValueAgainst.
 * GetHashCode uses the canonical hash, and GetInstance exposes one shared comparer.
 */
namespace PostSharp.Sdk.CodeModel.Binding
{
    public sealed class SerializationTypeComparer 
    {
        private static readonly SerializationTypeComparer instance = new SerializationTypeComparer();

        public static SerializationTypeComparer GetInstance()
        {
            return instance;
        }

        public bool Equals( SerializationType x, SerializationType y )
        {
            if (object.ReferenceEquals( x, y ))
            {
                return true;
            }

            if (x == null)
                return y == null;


            if (y == null)
                return false;


            return x.CheckValueAgainst( y );
        }

        public int GetHashCode( SerializationType obj )
        {
            return obj.GetCanonicalHashCode();
        }
    }
}
