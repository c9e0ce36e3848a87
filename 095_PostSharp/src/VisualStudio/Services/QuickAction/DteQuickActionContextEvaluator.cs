/*
 * Decides whether quick-action filters and rules apply to a code element read through the Visual
 * Studio DTE code model. CreateContext wraps a hierarchy, file code model and element into a
 * DteQuickActionContext, and the explicit IsEligible entry point casts it back. Each Evaluate
 * override handles one filter type, and most of them match only declaration contexts. Code-model
 * failures such as TransientCodeModelException or COMException are mostly turned into a plain "no
 * match" rather than passed on. IsAssignableTo and the two CheckCustomAttributes overloads do the
 * recursive walks over base types, declaring types and aspect references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Exported under both the evaluator interface and its own type, so MEF consumers can import it
    /// either way; all three dependencies are set once by the importing constructor and never
    /// reassigned.
    /// </summary>
    [Export( typeof(IQuickActionContextFilterEvaluator) )]
    [Export(typeof(DteQuickActionContextEvaluator))]
    [Immutable]
    internal class DteQuickActionContextEvaluator : QuickActionFilterEvaluator<DteQuickActionContext>, IQuickActionContextFilterEvaluator
    {
        /// <summary>
        /// Read through Value only on the aspect-reference path of CheckCustomAttributes, so the
        /// model service is not created for any other filter.
        /// </summary>
        [Reference]
        private readonly global::System.Lazy<IModelService> modelService;
        /// <summary>
        /// Also resolved lazily, and only on the same aspect-reference path, where it turns a
        /// language GUID into an adapter that names declarations.
        /// </summary>
        [Reference]
        private readonly global::System.Lazy<ILanguageAdapterFactory> languageAdapterFactory;
        /// <summary>
        /// Used only by CreateContext to look up the project information that every new context
        /// carries.
        /// </summary>
        [Reference]
        private readonly IQuickActionContextProjectTable projectTable;

        [ImportingConstructor]
        public DteQuickActionContextEvaluator(
            global::System.Lazy<IModelService> modelService,
            global::System.Lazy<ILanguageAdapterFactory> languageAdapterFactory,
            IQuickActionContextProjectTable projectTable)
        {
            this.modelService = modelService;
            this.languageAdapterFactory = languageAdapterFactory;
            this.projectTable = projectTable;
        }

        /// <summary>
        /// Runs two checks in order and fails at the first one that does not hold. The declaration
        /// kind is ANDed with the rule's acceptable targets as flags, so a result of zero means no
        /// shared flag and the rule does not apply. Only after that are the rule's attributes
        /// compared against the element.
        /// </summary>
        protected override bool IsEligibleImpl(DteQuickActionContext context, IQuickActionRule rule,
            CancellationToken cancellationToken)
        {
            if ((context.DeclarationKind & rule.AcceptableTargets) == 0)
            {
                return false;
            }

            if (!MulticastAttributesComparer.CompareAttributes(rule.AcceptableAttributes, context.CodeElement))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only declarations can match. A type element is tested itself, and any other element,
        /// such as a method, is judged by the type that declares it.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, BaseTypeFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            // For an element with no declaring type, codeType stays null and the filter fails.
            var codeType = context.CodeElement as CodeType ?? context.CodeElement.GetDeclaringType();
            if (codeType != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (this.Matches(filter, codeType, cancellationToken))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares full names against targetTypes and never compares sourceType's own name, so a
        /// type does not match itself. Direct bases are checked first, then implemented interfaces,
        /// and only then, when checkBaseTypes is set, each of those is searched recursively.
        /// Example: for C : B and B : A with targets {"A"}, neither the direct pass nor the
        /// interfaces match; the recursion into B finds A and returns true. With checkBaseTypes
        /// false, the same call returns false.
        /// </summary>
        private bool IsAssignableTo(
            CodeType sourceType,
            ISet<string> targetTypes,
            bool checkBaseTypes,
            CancellationToken cancellationToken)
        {
            CodeElements implementedInterfaces;

            {
                // Implemented interfaces are read only for classes and structs; for any other kind
                // of type, only Bases is searched.
                if (sourceType is CodeClass codeClass)
                {
                    implementedInterfaces = codeClass.ImplementedInterfaces;
                }
                else if (sourceType is CodeStruct codeStruct)
                {
                    implementedInterfaces = codeStruct.ImplementedInterfaces;
                }
                else
                {
                    implementedInterfaces = null;
                }
            }

            // This first pass covers direct bases only, so a direct match returns before any
            // deeper walk starts.
            var enumerator = sourceType.Bases.GetEnumeratorSafe();
            while (enumerator.MoveNext())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (enumerator.Current is CodeType codeType)
                {
                    if (targetTypes.Contains(codeType.FullName))
                    {
                        return true;
                    }
                }
            }

            if (implementedInterfaces != null)
            {
                enumerator = implementedInterfaces.GetEnumeratorSafe();
                while (enumerator.MoveNext())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (enumerator.Current is CodeType codeType)
                    {
                        if (targetTypes.Contains(codeType.FullName))
                        {
                            return true;
                        }
                    }
                }
            }

            // The recursive calls pass the same flag on, so the whole chain is searched at every
            // level.
            if (checkBaseTypes)
            {
                enumerator = sourceType.Bases.GetEnumeratorSafe();
                while (enumerator.MoveNext())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (enumerator.Current is CodeType codeType)
                    {
                        if (this.IsAssignableTo(codeType, targetTypes, checkBaseTypes, cancellationToken))
                        {
                            return true;
                        }
                    }
                }

                if (implementedInterfaces != null)
                {
                    enumerator = implementedInterfaces.GetEnumeratorSafe();
                    while (enumerator.MoveNext())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (enumerator.Current is CodeType codeType && this.IsAssignableTo(codeType, targetTypes, checkBaseTypes, cancellationToken))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// The filter's Inherited flag decides whether only direct bases and interfaces count or
        /// the full hierarchy.
        /// </summary>
        private bool Matches(BaseTypeFilter filter, CodeType codeType, CancellationToken cancellationToken)
        {
            return this.IsAssignableTo(codeType, filter.BaseTypes, filter.Inherited, cancellationToken);
        }

        /// <summary>
        /// Overload choice follows the static type. A type element goes to the CodeType overload,
        /// which can also search base classes, and any other element goes to the CodeElement
        /// overload.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, CustomAttributeFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            var codeType = context.CodeElement as CodeType;
            return codeType != null
                       ? CheckCustomAttributes(context, filter, codeType, cancellationToken)
                       : CheckCustomAttributes(context, filter, context.CodeElement, cancellationToken);
        }

        /// <summary>
        /// There is no context-kind check here. Variables (fields) always match, properties match
        /// only when they are automatic, and every other kind fails.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, FieldOrAutomaticPropertyFilter filter,
            CancellationToken cancellationToken)
        {
            switch (context.CodeElement.Kind)
            {
                case vsCMElement.vsCMElementVariable:
                    return true;

                case vsCMElement.vsCMElementProperty:
                    return ((CodeProperty2)context.CodeElement).IsAutomaticProperty();

                default:
                    return false;
            }
        }

        /// <summary>
        /// Passes every non-property declaration. Only a property whose Setter is null is rejected.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, HasSetterFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            switch (context.CodeElement.Kind)
            {
                case vsCMElement.vsCMElementProperty:
                    return ((CodeProperty) context.CodeElement).Setter != null;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Only functions can match. Public, project-level and the combined project/protected
        /// accessibilities count as boundary. Any other accessibility matches only if the name
        /// contains a dot: a private "Foo" fails, while a name like "IFoo.Bar" passes.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, BoundaryMemberFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.CodeElement is CodeFunction2 function))
            {
                return false;
            }

            switch (function.Access)
            {
                case vsCMAccess.vsCMAccessPublic:
                case vsCMAccess.vsCMAccessProject:
                case vsCMAccess.vsCMAccessProjectOrProtected:
                case vsCMAccess.vsCMAccessAssemblyOrFamily:
                    return true;
            }

            return function.Name.Contains(".");
        }

        /// <summary>
        /// Matches only a parameter declaration, decided by the IsOut extension on the parameter.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, IsOutParameterFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.ContextKind == QuickActionContextKind.Declaration &&
                  context.CodeElement.Kind == vsCMElement.vsCMElementParameter))
            {
                return false;
            }

            return ((CodeParameter)context.CodeElement).IsOut();
        }

        /// <summary>
        /// Same gate as the out-parameter filter, with IsRef deciding the result instead.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, IsRefParameterFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.ContextKind == QuickActionContextKind.Declaration &&
                  context.CodeElement.Kind == vsCMElement.vsCMElementParameter))
            {
                return false;
            }

            return ((CodeParameter)context.CodeElement).IsRef();
        }

        /// <summary>
        /// Each element kind is cast to the matching code-model interface so its IsShared flag can
        /// be read. Kinds not listed, such as classes, never count as static.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, StaticMemberFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            switch (context.CodeElement.Kind)
            {
                case vsCMElement.vsCMElementFunction:
                    return ((CodeFunction2)context.CodeElement).IsShared;

                case vsCMElement.vsCMElementEvent:
                    return ((CodeEvent)context.CodeElement).IsShared;

                case vsCMElement.vsCMElementProperty:
                    return ((CodeProperty2)context.CodeElement).IsShared;

                case vsCMElement.vsCMElementVariable:
                    return ((CodeVariable2)context.CodeElement).IsShared;

                default:
                    return false;
            }
        }


        /// <summary>
        /// Compares the full name of the element's type against the filter's set by exact string. A
        /// transient code-model failure counts as no match.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, LocationTypeFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            try
            {
                var typeName = ( (CodeTypeRef2)context.CodeElement.GetElementType() ).AsFullName;

                return filter.Types.Contains(typeName);
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
        }

        /// <summary>
        /// Always walks the whole hierarchy of the element's type, because checkBaseTypes is fixed
        /// to true. With BaseTypeFilter, the filter's Inherited flag decides this instead.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, LocationBaseTypeFilter filter,
            CancellationToken cancellationToken)
        {
            var type = (CodeTypeRef2)context.CodeElement.GetElementType();

            return this.IsAssignableTo(type.CodeType, filter.Types, true, cancellationToken);
        }

        /// <summary>
        /// Matches by exact, whole-name membership of the element's name in the filter's set.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, LocationNameFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            var name = context.CodeElement.Name;

            return filter.Names.Contains(name);
        }

        /// <summary>
        /// A transient code-model failure while reading the type counts as not a reference type.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, ReferenceTypeLocationFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            try
            {
                return context.CodeElement.GetElementType().IsReferenceType();
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
        }

        /// <summary>
        /// The function kind is checked first. Constructors, setters and destructors never count,
        /// even though they declare no return value. A getter counts only when its parent is an
        /// event, and every other function compares its type kind with void.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, VoidReturnTypeFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.ContextKind == QuickActionContextKind.Declaration &&
                  context.CodeElement.Kind == vsCMElement.vsCMElementFunction))
            {
                return false;
            }

            var codeFunction = (CodeFunction)context.CodeElement;

            switch (codeFunction.FunctionKind)
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                    return codeFunction.Parent is CodeEvent;

                case vsCMFunction.vsCMFunctionConstructor:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionDestructor:
                    return false;
            }

            // Both transient and COM failures while reading the type are reported as non-void.
            try
            {
                return codeFunction.GetTypeSafe().TypeKind == vsCMTypeRef.vsCMTypeRefVoid;
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Constructors, getters, setters and destructors are excluded before the parameters are
        /// read. The first out or ref parameter found returns true, and a failure during
        /// enumeration yields false.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, HasByRefParameter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.ContextKind == QuickActionContextKind.Declaration &&
                context.CodeElement.Kind == vsCMElement.vsCMElementFunction))
            {
                return false;
            }

            var codeFunction = (CodeFunction)context.CodeElement;
            switch (codeFunction.FunctionKind)
            {
                case vsCMFunction.vsCMFunctionConstructor:
                case vsCMFunction.vsCMFunctionPropertyGet:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionDestructor:
                    return false;
            }

            try
            {
                foreach (var parameter in codeFunction.Parameters.GetSafeEnumerable<CodeParameter>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (parameter.IsOut() || parameter.IsRef())
                    {
                        return true;
                    }
                }
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// No context-kind check: matches whenever the element is an interface.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, IsInterfaceFilter filter,
            CancellationToken cancellationToken)
        {
            return context.CodeElement is CodeInterface;
        }

        /// <summary>
        /// Builds a context for the enclosing type that reuses the hierarchy, solution, target
        /// projects and file code model of the original context. Returns null when GetDeclaringType
        /// finds no type.
        /// </summary>
        protected override DteQuickActionContext GetDeclaringTypeContext(DteQuickActionContext context)
        {
            var declaringType = context.CodeElement.GetDeclaringType();
            if (declaringType == null)
            {
                return null;
            }

            return new DteQuickActionContext(
                new ProjectInfo(context.Hierarchy, context.Solution, context.TargetProjects, context.TargetProjectInfos),
                context.FileCodeModel, (CodeElement) declaringType);
        }

        /// <summary>
        /// The type's own attributes are checked first through the element overload, which also
        /// applies the multicast and aspect-reference paths. With Inherited set, each base class is
        /// then checked through this overload, so the whole class chain is searched. Example: for C
        /// : B with the attribute on B, C fails its own check, and the recursion into B finds the
        /// attribute and returns true.
        /// </summary>
        private bool CheckCustomAttributes(DteQuickActionContext context, CustomAttributeFilter filter, CodeType codeType,
            CancellationToken cancellationToken)
        {
            if (this.CheckCustomAttributes(context, filter, (CodeElement) codeType, cancellationToken))
            {
                return true;
            }

            if (filter.Inherited)
            {
                // Only classes inherit attributes here, so structs and interfaces stop after their
                // own check.
                if (!(codeType is CodeClass))
                {
                    return false;
                }

                IList<CodeElement> bases;

                // Bases is copied to an array first, and a failure while reading it counts as no
                // match instead of stopping the evaluation.
                try
                {
                    bases = codeType.Bases.ToArray();
                }
                catch (TransientCodeModelException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }

                foreach (var baseType in bases)
                {
                    // A base can come as a CodeType or as a CodeTypeRef; a reference is resolved
                    // to its CodeType, and anything else is skipped.
                    var codeType2 = baseType as CodeType;
                    if (codeType2 == null)
                    {
                        if (baseType is CodeTypeRef codeTypeRef)
                        {
                            codeType2 = codeTypeRef.CodeType;
                        }
                    }

                    if (codeType2 != null && this.CheckCustomAttributes(context, filter, codeType2, cancellationToken))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Namespaces never match. Otherwise three sources are tried in order: the element's own
        /// attributes, then, if Multicast, its declaring type, then, if UseAspectReferences, aspect
        /// references from the solution model. The first success returns true.
        /// </summary>
        private bool CheckCustomAttributes(DteQuickActionContext context, CustomAttributeFilter filter,
            CodeElement codeElement, CancellationToken cancellationToken)
        {
            if ( codeElement is CodeNamespace)
            {
                return false;
            }

            foreach (CodeAttribute2 attribute in codeElement.GetAttributes())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null name means the attribute could not be resolved; it is skipped so the
                // other attributes are still checked.
                var attributeFullName = this.GetFullName(attribute);
                if (attributeFullName != null && filter.CustomAttributes.Contains(attributeFullName))
                {
                    return true;
                }
            }

            if (filter.Multicast)
            {
                // The inequality guard stops the recursion from calling itself on the same
                // element. The declaring type goes to the CodeType overload, so with Inherited set
                // its base classes are searched too.
                var declaringType = codeElement.GetDeclaringType();
                if (declaringType != null && declaringType != codeElement)
                {
                    if (this.CheckCustomAttributes(context, filter, declaringType, cancellationToken))
                    {
                        return true;
                    }
                }
            }

            if (filter.UseAspectReferences)
            {
                // The project, the declaration name and the assembly name are all needed for the
                // lookup, and if any of them is missing the result is false.
                var project = codeElement.GetProject();
                if (project == null)
                {
                    return false;
                }

                // The file code model's Language string is parsed as a GUID to choose the adapter
                // that names the declaration.
                var languageAdapter = this.languageAdapterFactory.Value.GetLanguageAdapter(new Guid(context.FileCodeModel.Language));
                var name = languageAdapter.GetDeclarationInfoName(codeElement);
                var assemblyName = DteHelpers.GetAssemblyName(project);
                if (assemblyName == null || name == null)
                {
                    return false;
                }

                var aspectReferences = this.modelService.Value.Solution.FindAspectReferences(assemblyName, name);
                // Matches when any reference has an advice declaration whose full name is in the
                // filter's attribute set; references without an advice declaration are ignored.
                if (aspectReferences != null &&
                    aspectReferences.Any(reference => reference.AdviceDeclaration != null && filter.CustomAttributes.Contains(reference.AdviceDeclaration.FullName)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any exception while reading the name becomes null, so one bad attribute cannot end the
        /// scan in CheckCustomAttributes.
        /// </summary>
        private string GetFullName(CodeAttribute2 attribute)
        {
            try
            {
                return attribute.FullName;
            }
            catch (Exception)
            {
                return null;
            }
        }


        private static bool IsAutomaticProperty(CodeProperty2 property)
        {
            return IsAutomaticAccessor(property.Getter) || IsAutomaticAccessor(property.Setter);
        }

        private static bool IsAutomaticAccessor(CodeFunction function)
        {
            if (function == null)
            {
                return false;
            }

            var textDocument = function.StartPoint.CreateEditPoint().GetText(function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset);

            return !textDocument.Contains( "{");
        }

        /// <summary>
        /// Completes at once through Task.FromResult. The result is null when no project
        /// information can be found for the hierarchy, and otherwise a new context for the element.
        /// </summary>
        public Task<QuickActionContext> CreateContext(
            IVsHierarchy hierarchy,
            FileCodeModel fileCodeModel,
            CodeElement codeElement,
            object buffer,
            CancellationToken cancellationToken )
        {
            if (!QuickActionContextFactoryHelpers.TryGetProjectInfo(hierarchy, this.projectTable, out var targetProjectInfo))
            {
                return Task.FromResult<QuickActionContext>(null);
            }

            return Task.FromResult<QuickActionContext>(new DteQuickActionContext(targetProjectInfo, fileCodeModel, codeElement));
        }
        
        /// <summary>
        /// Callers must pass a DteQuickActionContext, because the cast throws for any other context
        /// type. A transient code-model failure while judging eligibility makes the rule not
        /// eligible.
        /// </summary>
        bool IQuickActionContextFilterEvaluator.IsEligible(QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken)
        {
            try
            {
                var dteContext = (DteQuickActionContext) context;
                return this.IsEligible(dteContext, rule, cancellationToken);
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
        }

        /// <summary>
        /// Any function whose kind is one of the four property-accessor kinds matches. There is no
        /// context-kind check.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, PropertyAccessorFilter filter,
            CancellationToken cancellationToken)
        {
            if (!(context.CodeElement is CodeFunction function))
            {
                return false;
            }

            switch (function.FunctionKind)
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                case vsCMFunction.vsCMFunctionPropertyLet:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionPropertyAssign:
                    return true;

                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Classes use their IsAbstract flag. A property counts as abstract when either accessor
        /// must be implemented, and a missing accessor counts as false, so a property with only an
        /// abstract getter matches. COM and transient failures are reported as not abstract.
        /// </summary>
        protected override bool Evaluate(
            DteQuickActionContext context,
            IsAbstractFilter filter,
            CancellationToken cancellationToken)
        {
            if (context.ContextKind != QuickActionContextKind.Declaration)
            {
                return false;
            }

            try
            {
                switch (context.CodeElement.GetKindSafe())
                {
                    case vsCMElement.vsCMElementClass:
                        return ((CodeClass2) context.CodeElement).IsAbstract;

                    case vsCMElement.vsCMElementProperty:
                        var property = (CodeProperty2) context.CodeElement;
                        return property.Getter?.MustImplement == true || property.Setter?.MustImplement == true;

                    default:
                        return false;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
        }
    }
}
