/*
 * Copies four properties of a Reflection.Emit OpCode into byte fields when it is built and casts
 * them back to their enums on read. The struct therefore stays four bytes wide, and ToInt32 can
 * return all four fields as a single int.
 */
namespace PostSharp.Sdk.CodeModel
{
    using System.Reflection.Emit;

    /// <summary>
    /// Mimics structure <see cref="System.Reflection.Emit.OpCode"/> but exuses us from calling a managed method.
    /// </summary>
    public struct OpCodeInfo
    {
        private readonly byte operandTypeCode;
        private readonly byte stackBehaviourPushCode;
        private readonly byte stackBehaviourPopCode;
        private readonly byte flowControlCode;

        /// <summary>
        /// Each enum is stored in one byte, so the round trip is exact only for enum values from 0
        /// to 255.
        /// </summary>
        internal OpCodeInfo(OpCode opCode)
        {
            this.operandTypeCode = (byte)opCode.OperandType;
            this.stackBehaviourPushCode = (byte)opCode.StackBehaviourPush;
            this.stackBehaviourPopCode = (byte)opCode.StackBehaviourPop;
            this.flowControlCode = (byte)opCode.FlowControl;
        }

        public OperandType OperandType
        {
            get { return (OperandType)this.operandTypeCode; }
        }

        public StackBehaviour StackBehaviourPush
        {
            get { return (StackBehaviour)this.stackBehaviourPushCode; }
        }

        public StackBehaviour StackBehaviourPop
        {
            get { return (StackBehaviour)this.stackBehaviourPopCode; }
        }

        public FlowControl FlowControl
        {
            get { return (FlowControl)this.flowControlCode; }
        }

        /// <summary>
        /// Converts to an integer.
        /// </summary>
        public unsafe int ToInt32()
        {
            // The fixed statement pins this struct while its first four bytes, which are the four
            // fields, are read as one int. The byte order inside that int follows the field layout
            // and the machine's endianness.
            fixed ( OpCodeInfo * pThis = &this )
            {
                int * pValue = (int*) pThis;
                return *pValue;
            }
        }
    }
}
