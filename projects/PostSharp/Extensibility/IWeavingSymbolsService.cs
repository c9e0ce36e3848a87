using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Service of the weaver that records, for the IDE tools, what aspects and rules did to declarations.
    /// </summary>
    public interface IWeavingSymbolsService : IService
    {
        /// <summary>
        /// Records that <paramref name="declaration"/> got an annotation of type <paramref name="annotationType"/>.
        /// </summary>
        void PushAnnotation( object declaration, Type annotationType, object annotationSource, string description );
    }
}
