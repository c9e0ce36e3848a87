/*
 * Pairs an integer index with a field declaration. The constructor sets both values, and the
 * setters are private, so nothing outside the class can change them.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    internal class AspectSerializationData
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
