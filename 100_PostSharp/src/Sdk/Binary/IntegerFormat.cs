/*
 * Chooses how an integer is rendered: decimal (the zero default), uppercase hex or lowercase hex.
 */
namespace PostSharp.Sdk.Binary
{
    internal enum IntegerFormat { Decimal = 0, HexUpper, HexLower }
}
