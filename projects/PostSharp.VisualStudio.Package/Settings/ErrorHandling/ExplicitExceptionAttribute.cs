using System;

namespace PostSharp.Settings
{
    /// <summary>
    /// Marks a class that handles its exceptions itself (the document table's source checks each result of the IDE
    /// and throws through <c>ExceptionHandler.ThrowOnFailure</c>), so that the package's automatic exception handler is
    /// not added to its methods. Declared in no part; written from its use on <c>DocumentTableSource</c>. The
    /// exception handler is added by the weaver, which does not run on this extension: the mark changes nothing here.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, Inherited = false )]
    public sealed class ExplicitExceptionAttribute : Attribute
    {
    }
}
