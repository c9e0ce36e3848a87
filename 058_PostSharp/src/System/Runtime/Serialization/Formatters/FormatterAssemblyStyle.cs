/*
 * Two-valued enum, Simple or Full, naming an assembly name style.
 */
namespace System.Runtime.Serialization.Formatters
{
    public enum FormatterAssemblyStyle
    {
        Simple,
        Full
    }
}
