/*
 * Lists the kinds of code declaration the model tells apart, and HasSemantics reports which of
 * them have semantics.
 */
using System;


namespace PostSharp.VisualStudio.Model.Code
{
    /// <summary>
    /// Describes the kind of code declaration. 
    /// </summary>
    public enum DeclarationKind
    {

        /// <summary>
        /// Values are numbered from zero in declaration order, so inserting or reordering members
        /// changes the numbers of all members after them.
        /// </summary>
        AnonymousType,

        Assembly,

        BrokenEntity,

        Event,

        Indexer,

        Property,

        Accessor,

        Class,

        Constructor,

        Delegate,

        Enum,

        EventPad,

        Field,
        
        Finalizer,

        Interface,

        Method,

        Namespace,

        Operator,

        Parameter,

        PropertyPad,

        Struct,

        Type,

        TypeConstraint,

        TypeParameter,

        Any,

        Generic,

        Project,

        Xml

    }

    public static class DeclarationKindExtensions
    {
        public static bool HasSemantics( this DeclarationKind declarationKind )
        {
            // Only Event, Property and Indexer return true; every other kind, Accessor and Method
            // included, returns false.
            switch ( declarationKind )
            {
                case DeclarationKind.Event:
                case DeclarationKind.Property:
                case DeclarationKind.Indexer:
                    return true;

                default:
                    return false;
            }
        }
    }
}
