/*
 * Result of parsing an iterator's return type: whether it counts as IEnumerable (otherwise it is
 * treated as an enumerator), and the element type.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator
{
    internal struct EnumerableReturnInfo
    {
        public bool IsEnumerable { get; }
        public ITypeSignature ElementType { get; }

        public EnumerableReturnInfo(bool isEnumerable, ITypeSignature elementType)
        {
            IsEnumerable = isEnumerable;
            ElementType = elementType;
        }
    }
}
