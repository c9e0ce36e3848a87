/*
 * Quick action filter kinds with explicit values 0 to 20, so reordering members keeps their
 * numbers; a new kind needs an unused value.
 */
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.Services.QuickAction;

public enum QuickActionFilterKind
{
    None = 0,
    BaseType = 1,
    IsBoundaryMember = 2,
    CustomAttribute = 3,
    FieldOrAutomaticProperty = 4,
    HasSetter = 5,
    IsOutParameter = 6,
    LocationType = 7,
    LocationBaseType = 8,
    LocationName = 9,
    LocationTypeIsReferenceType = 10,
    Not = 11,
    Or = 12,
    IsStaticMember = 13,    
    ReturnTypeIsVoid = 14,
    IsRefParameter = 15,
    HasByRefParameter = 16,
    DeclaringType = 17,    
    IsInterface = 18,
    PropertyAccessor = 19,
    IsAbstract = 20,
}
