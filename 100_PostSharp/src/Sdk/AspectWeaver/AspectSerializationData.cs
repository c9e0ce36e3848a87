/*
 * Pairs an integer index with an array field declaration; both values are set once in the
 * constructor and only read afterwards.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    class AspectSerializationData
    {

        public AspectSerializationData(int index, FieldDefDeclaration arrayField)
        {
            this.Index = index;
            this.ArrayField = arrayField;
        }


        public int Index { get; private set; }

        public FieldDefDeclaration ArrayField { get; private set; }
    }
}
