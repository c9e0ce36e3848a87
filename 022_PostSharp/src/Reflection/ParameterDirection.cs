/*
 * How a parameter or return value is passed; it is stored as a byte, with InValue as zero.
 */
namespace PostSharp.Reflection
{
    
    public enum ParameterDirection : byte
    {
        InValue,
        ByRefIn,
        ByRefOut,
        ByRefInOut,
        ReturnValue,
        ReturnRef
    }
}
