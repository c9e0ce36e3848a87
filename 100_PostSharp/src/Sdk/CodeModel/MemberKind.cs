/*
 * Kinds of members, numbered from Type = 0 through Parameter = 5.
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum MemberKind
    {
        Type = 0,
        Field,
        Property,
        Method,
        Event,
        Parameter,
    }

}
