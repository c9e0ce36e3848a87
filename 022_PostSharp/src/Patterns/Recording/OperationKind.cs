/*
 * Kinds of recorded operations on recorders, fields, methods, collections, dictionaries and sets.
 * The listed kinds take consecutive values from 0 in declaration order; Other stands apart at
 * 65536.
 */
using PostSharp.Patterns.Recording.Recorders;

namespace PostSharp.Patterns.Recording
{
    public enum OperationKind
    {
        AttachRecorderToObject,

        ClearCollection,
        Composite,
        DetachRecorderFromObject,
        Field,
        InsertCollectionItem,
        RemoveCollectionItem,
        SetCollectionItem,
        MoveCollectionItem,
        InsertCollectionRange,
        RemoveCollectionRange,

        RestorePoint,

        Method,
        Named,
        InsertDictionaryItem,
        RemoveDictionaryItem,
        SetDictionaryItem,
        ClearDictionary,
        InsertSetItem,
        RemoveSetItem,
        ClearSet,
        ChangeManySetItems,


        Other = 65536

    }
}
