/*
 * Internal enumeration of member kinds: property, field, event, method, or other.
 */
namespace Newtonsoft.Json.Utilities
{
    internal enum MemberTypes
    {
        Property,
        Field,
        Event,
        Method,
        Other
    }
}
