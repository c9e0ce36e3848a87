using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Maps each <see cref="OpCodeNumber"/> to a value: one array for the one-byte opcodes, one for those prefixed by 0xFE.
    /// </summary>
    public sealed class OpCodeDictionary<T>
    {
        private readonly T[] oneByte = new T[0x100];
        private readonly T[] twoBytes = new T[0x100];

        public T GetValue( OpCodeNumber opCode ) => this.GetArray( opCode )[(int) opCode & 0xFF];

        public void SetValue( OpCodeNumber opCode, T value ) => this.GetArray( opCode )[(int) opCode & 0xFF] = value;

        private T[] GetArray( OpCodeNumber opCode )
        {
            switch ( (int) opCode >> 8 )
            {
                case 0:
                    return this.oneByte;
                case 0xFE:
                    return this.twoBytes;
                default:
                    throw new ArgumentOutOfRangeException( nameof(opCode) );
            }
        }
    }
}
