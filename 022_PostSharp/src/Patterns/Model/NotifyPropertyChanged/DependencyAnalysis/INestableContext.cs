/*
 * A stack of context records: Push, Pop, and Current for the top.
 */
namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal interface INestableContext
    {
        void Push( NestableContextInfo context );

        NestableContextInfo Pop();

        NestableContextInfo Current { get; }
    }
}
