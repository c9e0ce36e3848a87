/*
 * Tells whether a generic parameter belongs to a type (0) or to a method (1).
 */
namespace PostSharp.Sdk.CodeModel
{
    public enum GenericParameterKind
    {
        Type = 0,
        Method
    }
}
