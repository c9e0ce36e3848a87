/*
 * Builds an array indexed by each member's declaration member index, growing as needed and
 * trimming to the highest index used.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using PostSharp.Reflection;
    using System;
    using System.Linq;
    using System.Reflection;

    [ExplicitCrossPackageInternal]
    class DeclarationIdentifierArrayBuilder<T>
    {
        private T[] array = new T[16];
        private int maxMemberIndex = -1;

        public void Add(MemberInfo member, T value)
        {
            int memberIndex = DeclarationIdentifier.GetDeclarationIdentifier(member).MemberIndex;

            // Grows to the larger of index plus length and twice the length. From a length of 16
            // with index 40, max(56, 32) gives 56, which holds index 40.
            if (array.Length <= memberIndex)
                Array.Resize(ref array, Math.Max(memberIndex + array.Length, array.Length * 2));

            array[memberIndex] = value;

            if (this.maxMemberIndex < memberIndex)
                this.maxMemberIndex = memberIndex;
        }

        public T[] ToArray()
        {
            // Shrinks the array to maxMemberIndex + 1, which is 0 if Add was never called. Slots
            // never filled hold default(T).
            Array.Resize(ref array, this.maxMemberIndex + 1);
            return this.array;
        }
    }
}
