using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Service of the task type "TypeHierarchyAnalysis": the types derived from a type (classes deriving from a class,
    /// types implementing an interface).
    /// </summary>
    public interface ITypeHierarchyService : IService
    {
        IEnumerator<TypeDefDeclaration> GetDerivedTypesEnumerator( TypeDefDeclaration baseType, bool deep, ModuleDeclaration module );
    }

    /// <summary>
    /// Service of the task type "AnnotationRepository": the annotations (custom attributes and the annotations that
    /// tasks add) of a type found in the module.
    /// </summary>
    public interface IAnnotationRepositoryService : IService
    {
        IEnumerator<IAnnotationInstance> GetAnnotationsOfType( Type type, bool includeDerivedTypes, bool deep );

        IEnumerator<IAnnotationInstance> GetAnnotationsOfType( TypeDefDeclaration type, bool includeDerivedTypes, bool deep );

        /// <summary>
        /// Removes an annotation from the repository (one that failed its validation).
        /// </summary>
        void RemoveAnnotation( IAnnotationInstance annotation );
    }

    /// <summary>
    /// Service of the task type "MulticastAttribute".
    /// </summary>
    public interface IMulticastAttributeService : IService
    {
        /// <summary>
        /// Records that <paramref name="typeDef"/> carries an attribute inherited by its derived types.
        /// </summary>
        void AddHasInheritedAttributeAttribute( TypeDefDeclaration typeDef );
    }

    /// <summary>
    /// Told when the body of a method is moved into another method (every task that implements it is told).
    /// </summary>
    public interface INotifyMoveMethodBodyService : IService
    {
        void MoveMethodBody( MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod );
    }

    /// <summary>
    /// Service of the debugger extensibility task: records the methods that the weaving moves, binds or wraps, so
    /// that the debugger steps over the code of aspects.
    /// </summary>
    public interface IDebuggerExtensibilityService : IService
    {
        void SetBindingMethod( MethodDefDeclaration sourceMethod, MethodDefDeclaration bindingMethod );

        void MoveMethodBody( MethodDefDeclaration sourceMethod, MethodDefDeclaration targetMethod );

        void WrapTrampolineWithFinally( MethodDefDeclaration method );
    }
}

namespace PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode
{
    /// <summary>
    /// The lines of code of each type of the module (task type "CountLinesOfCode").
    /// </summary>
    public interface IGetLinesOfCodePerTypeService : IService
    {
        int GetLinesOfCodeOfType( TypeDefDeclaration typeDefDeclaration );
    }
}
