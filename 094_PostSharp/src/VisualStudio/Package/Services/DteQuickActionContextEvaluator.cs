/*
 * Decides whether quick action rules and their filters apply to a code element, by querying the
 * Visual Studio DTE code model. CreateContext wraps an element, its file code model and its
 * project hierarchy in a DteQuickActionContext. IsEligible then checks a rule's target kinds and
 * attributes against that context, and the Evaluate overrides answer each filter kind with a yes
 * or no. Most filters answer false unless the context is a declaration. Several of them turn
 * code-model exceptions into false rather than letting them propagate. The only state is two
 * readonly lazy service references, used solely when custom attribute filters look up aspect
 * references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Package.Services
{
    [Immutable]
    [Export(typeof(DteQuickActionContextEvaluator))]
    [Export(typeof(IQuickActionContextFilterEvaluator))]
    internal class DteQuickActionContextEvaluator : QuickActionFilterEvaluator<DteQuickActionContext>, IQuickActionContextFilterEvaluator
    {
        /// <summary>
        /// Resolved on first use of Value, which happens only in the aspect-reference branch of
        /// CheckCustomAttributes; it supplies the solution model searched for aspects applied to a
        /// declaration.
        /// </summary>
        [Reference] private readonly Lazy<IModelService> modelService;

        /// <summary>
        /// Gives the language adapter for a code model language GUID; the adapter turns a code
        /// element into the declaration identifier used for the aspect-reference lookup.
        /// </summary>
        [Reference] private readonly Lazy<ILanguageAdapterFactory> languageAdapterFactory;

        [ImportingConstructor]
        public DteQuickActionContextEvaluator( Lazy<IModelService> modelService, Lazy<ILanguageAdapterFactory> languageAdapterFactory )
        {
            this.modelService = modelService;
            this.languageAdapterFactory = languageAdapterFactory;
        }

        /// <summary>
        /// Both conditions must pass. The rule's AcceptableTargets is used as a bit set, and the
        /// context's DeclarationKind must share at least one bit with it. For example, a context
        /// whose kind bit is absent from the rule's targets gives an AND of 0 and is rejected
        /// before the attributes are compared at all.
        /// </summary>
        protected override bool IsEligibleImpl( DteQuickActionContext context, IQuickActionRule rule,
                                                CancellationToken cancellationToken )
        {
            if ( ( context.DeclarationKind & rule.AcceptableTargets ) == 0 ||
                 !MulticastAttributesComparer.CompareAttributes( rule.AcceptableAttributes, context.CodeElement ) )
            {
                return false;
            }

            return true;
        }

        #region Filter evaluation

        /// <summary>
        /// Tests the element itself when it is a type; for a member, it tests the type that
        /// declares it. A member with no declaring type, or a non-declaration context, gives false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, BaseTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            var type = context.CodeElement as CodeType ?? context.CodeElement.GetDeclaringType();

            if ( type != null )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( Matches( filter, type, cancellationToken ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when sourceType names a target type directly or, with checkBaseTypes,
        /// anywhere up its base and interface graph. Direct bases come first, then the interfaces
        /// of a class or struct. Only after every direct match fails does it recurse into each base
        /// and interface. So for class A : B where B : C and targets = {C}, A's direct checks fail,
        /// the recursion into B finds C and the call returns true. With checkBaseTypes false, only
        /// the immediate bases and interfaces count.
        /// </summary>
        private bool IsAssignableTo( CodeType sourceType, ISet<string> targetTypes, bool checkBaseTypes,
                                     CancellationToken cancellationToken )
        {
            CodeElements interfaces;
            // Only classes and structs expose ImplementedInterfaces; for interfaces and other
            // types the interface pass is skipped and only Bases is walked.
            if ( sourceType is CodeClass )
            {
                interfaces = ( (CodeClass) sourceType ).ImplementedInterfaces;
            }
            else if ( sourceType is CodeStruct )
            {
                interfaces = ( (CodeStruct) sourceType ).ImplementedInterfaces;
            }
            else
            {
                interfaces = null;
            }

            // Types are compared by FullName against the set, so matching is by exact full-name
            // string.
            var enumerator = sourceType.Bases.GetEnumeratorSafe();
            while ( enumerator.MoveNext() )
            {
                cancellationToken.ThrowIfCancellationRequested();
                var baseCodeType = enumerator.Current as CodeType;
                if ( baseCodeType != null && targetTypes.Contains( baseCodeType.FullName ) )
                {
                    return true;
                }
            }

            if ( interfaces != null )
            {
                enumerator = interfaces.GetEnumeratorSafe();
                while ( enumerator.MoveNext() )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var interfaceCodeType = enumerator.Current as CodeType;
                    if ( interfaceCodeType != null && targetTypes.Contains( interfaceCodeType.FullName ) )
                    {
                        return true;
                    }
                }
            }

            // The recursion passes checkBaseTypes through unchanged, so the whole ancestry is
            // searched. Each level checks cancellation on every element it enumerates.
            if ( checkBaseTypes )
            {
                enumerator = sourceType.Bases.GetEnumeratorSafe();
                while ( enumerator.MoveNext() )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var baseCodeType = enumerator.Current as CodeType;
                    if ( baseCodeType != null )
                    {
                        if ( IsAssignableTo( baseCodeType, targetTypes, checkBaseTypes, cancellationToken ) )
                        {
                            return true;
                        }
                    }
                }

                if ( interfaces != null )
                {
                    enumerator = interfaces.GetEnumeratorSafe();
                    while ( enumerator.MoveNext() )
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var interfaceCodeType = enumerator.Current as CodeType;
                        if ( interfaceCodeType != null && IsAssignableTo( interfaceCodeType, targetTypes, checkBaseTypes, cancellationToken ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The filter's Inherited flag decides whether only direct bases and interfaces or the full
        /// ancestry are checked.
        /// </summary>
        private bool Matches( BaseTypeFilter filter, CodeType codeType, CancellationToken cancellationToken )
        {
            return IsAssignableTo( codeType, filter.BaseTypes, filter.Inherited, cancellationToken );
        }

        /// <summary>
        /// Types go through the CodeType overload, which can also climb base classes when the
        /// filter is inherited; other elements are checked only for their own attributes, multicast
        /// and aspect references.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, CustomAttributeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            var codeType = context.CodeElement as CodeType;
            return codeType != null
                       ? CheckCustomAttributes( context, filter, codeType, cancellationToken )
                       : CheckCustomAttributes( context, filter, context.CodeElement, cancellationToken );
        }

        /// <summary>
        /// Fields, meaning code-model variables, always match; properties match only when they are
        /// automatic. Any other element kind gives false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, FieldOrAutomaticPropertyFilter filter,
                                          CancellationToken cancellationToken )
        {
            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementVariable:
                    return true;

                case vsCMElement.vsCMElementProperty:
                    var codeProperty2 = (CodeProperty2) context.CodeElement;
                    return codeProperty2.IsAutomaticProperty();
            }

            return false;
        }

        /// <summary>
        /// Only properties are actually tested for a setter. Any other declaration kind passes, so
        /// this filter rejects only properties without a setter.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, HasSetterFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            var kind = context.CodeElement.Kind;

            if ( kind == vsCMElement.vsCMElementProperty )
            {
                var codeProperty = (CodeProperty) context.CodeElement;
                return codeProperty.Setter != null;
            }

            return true;
        }

        /// <summary>
        /// Functions visible outside their type in some form match here: public, project
        /// (internal), and the two combined protected and internal access levels. Any other
        /// function still counts when its name contains a dot, as a qualified name like IFoo.Bar
        /// would have.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, BoundaryMemberFilter filter,
                                          CancellationToken cancellationToken )
        {
            var codeFunction = context.CodeElement as CodeFunction2;
            if ( codeFunction == null )
            {
                return false;
            }

            switch ( codeFunction.Access )
            {
                case vsCMAccess.vsCMAccessPublic:
                case vsCMAccess.vsCMAccessProject:
                case vsCMAccess.vsCMAccessProjectOrProtected:
                case vsCMAccess.vsCMAccessAssemblyOrFamily:
                    return true;
            }

            return codeFunction.Name.Contains( @"." );
        }

        /// <summary>
        /// The element must be a parameter declaration; the out check itself is done by the IsOut
        /// extension on CodeParameter.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsOutParameterFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementParameter )
            {
                return false;
            }

            var parameter = (CodeParameter) context.CodeElement;
            return parameter.IsOut();
        }

        /// <summary>
        /// Same gating as the out-parameter filter, with IsRef deciding the result instead.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsRefParameterFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementParameter )
            {
                return false;
            }

            var parameter = (CodeParameter) context.CodeElement;
            return parameter.IsRef();
        }

        /// <summary>
        /// Only functions, events, properties and variables are tested, each through its own
        /// code-model interface's IsShared. Types and any other kinds give false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, StaticMemberFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementFunction:
                    return ( (CodeFunction2) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementEvent:
                    return ( (CodeEvent) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementProperty:
                    return ( (CodeProperty2) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementVariable:
                    return ( (CodeVariable2) context.CodeElement ).IsShared;
            }

            return false;
        }

        /// <summary>
        /// The element's type reference is compared by its AsFullName string against the filter's
        /// set. A code model still being rebuilt throws TransientCodeModelException, which is
        /// reported as no match.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, LocationTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }
            try
            {
                var codeTypeRef = (CodeTypeRef2) context.CodeElement.GetElementType();
                var fullName = codeTypeRef.AsFullName;
                return filter.Types.Contains( fullName );
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the location's declared type and searches its full ancestry for any of the
        /// filter's types, since checkBaseTypes is passed as true.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, LocationBaseTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            var codeTypeRef = (CodeTypeRef2) context.CodeElement.GetElementType();
            return IsAssignableTo( codeTypeRef.CodeType, filter.Types, true, cancellationToken );
        }

        protected override bool Evaluate( DteQuickActionContext context, LocationNameFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            var name = context.CodeElement.Name;
            return filter.Names.Contains( name );
        }

        /// <summary>
        /// The element's type reference is classified by the IsReferenceType extension. A transient
        /// code model failure gives false instead of an error.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, ReferenceTypeLocationFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            try
            {
                return context.CodeElement.GetElementType().IsReferenceType();
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }
        }

        /// <summary>
        /// Only functions are tested. A getter-kind function counts as void only when its parent is
        /// an event. Constructors, destructors and setters never count. Every other function
        /// compares its return type kind with void.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, VoidReturnTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
            {
                return false;
            }

            var codeFunction = (CodeFunction) context.CodeElement;

            switch ( codeFunction.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                    return codeFunction.Parent is CodeEvent;

                case vsCMFunction.vsCMFunctionConstructor:
                    return false;

                case vsCMFunction.vsCMFunctionDestructor:
                    return false;

                case vsCMFunction.vsCMFunctionPropertySet:
                    return false;

                default:
                    try
                    {
                        // GetTypeSafe can still surface both transient and raw COM failures from
                        // the code model, so both are caught and reported as not void.
                        return codeFunction.GetTypeSafe().TypeKind == vsCMTypeRef.vsCMTypeRefVoid;
                    }
                    catch ( TransientCodeModelException )
                    {
                        return false;
                    }
                    catch ( COMException )
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Constructors, getters, setters and destructors are excluded before the parameters are
        /// read. The first out or ref parameter ends the scan with true, and an empty parameter
        /// list gives false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, HasByRefParameter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
            {
                return false;
            }

            var codeFunction = (CodeFunction) context.CodeElement;

            switch ( codeFunction.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionConstructor:
                case vsCMFunction.vsCMFunctionPropertyGet:

                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionDestructor:
                    return false;
            }

            try
            {
                // Enumeration is wrapped so that a code model that changes or fails mid-scan gives
                // false; cancellation is checked per parameter and is not caught here.
                foreach ( var parameter in codeFunction.Parameters.GetSafeEnumerable<CodeParameter>() )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if ( parameter.IsOut() || parameter.IsRef() )
                    {
                        return true;
                    }
                }
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }
            catch ( COMException )
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// A plain type test on the element; it does not check ContextKind, so any element
        /// implementing CodeInterface matches.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsInterfaceFilter filter,
                                          CancellationToken cancellationToken )
        {
            var isInterface = context.CodeElement is CodeInterface;
            return isInterface;
        }

        /// <summary>
        /// Builds a context for the enclosing type, keeping the same hierarchy and file code model,
        /// so type-level filters can be run for a member. It returns null when the element has no
        /// declaring type.
        /// </summary>
        protected override DteQuickActionContext GetDeclaringTypeContext( DteQuickActionContext context )
        {
            var codeClass = context.CodeElement.GetDeclaringType();
            if ( codeClass == null )
            {
                return null;
            }

            return new DteQuickActionContext( context.Hierarchy, context.FileCodeModel, (CodeElement) codeClass );
        }

        /// <summary>
        /// Checks the type's own attributes first. When the filter is inherited and the type is a
        /// class, it then checks each base class through this same overload, so the search climbs
        /// the whole base chain.
        /// </summary>
        private bool CheckCustomAttributes( DteQuickActionContext context, CustomAttributeFilter filter, CodeType codeType, CancellationToken cancellationToken )
        {
            if ( CheckCustomAttributes( context, filter, (CodeElement) codeType, cancellationToken ) )
            {
                return true;
            }

            // If the attribute is inherited, we have to get base types.
            if ( filter.Inherited )
            {
                if ( !( codeType is CodeClass ) )
                {
                    // The notion of inheritance applies only to classes (not to interfaces).
                    return false;
                }

                IList<CodeElement> baseTypes;

                try
                {
                    // The bases are copied to an array inside the try block, so enumeration
                    // failures turn into false before any base is visited.
                    baseTypes = codeType.Bases.ToArray();
                }
                catch ( TransientCodeModelException )
                {
                    return false;
                }
                catch ( InvalidOperationException )
                {
                    return false;
                }

                foreach ( var baseTypeElement in baseTypes )
                {
                    // A base entry may come back either as a CodeType or as a CodeTypeRef. Both
                    // are reduced to a CodeType, and entries that yield neither are skipped.
                    CodeType baseType;
                    baseType = baseTypeElement as CodeType;
                    if ( baseType == null )
                    {
                        var baseTypeRef = baseTypeElement as CodeTypeRef;
                        if ( baseTypeRef != null )
                        {
                            baseType = baseTypeRef.CodeType;
                        }
                    }

                    if ( baseType != null )
                    {
                        if ( CheckCustomAttributes( context, filter, baseType, cancellationToken ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Three sources can produce a match, tried in order: the element's own attributes by full
        /// name, then the declaring type when the filter is multicast, then aspect references from
        /// the solution model. Namespaces never match.
        /// </summary>
        private bool CheckCustomAttributes( DteQuickActionContext context, CustomAttributeFilter filter, CodeElement codeElement, CancellationToken cancellationToken )
        {
            if ( codeElement is CodeNamespace )
            {
                return false;
            }

            var attributes = codeElement.GetAttributes();

            foreach ( CodeAttribute2 attribute in attributes )
            {
                cancellationToken.ThrowIfCancellationRequested();

                // GetFullName returns null for any attribute whose name cannot be read, so one
                // unresolvable attribute is skipped instead of ending the whole check.
                var attributeName = GetFullName( attribute );
                if (attributeName != null && filter.CustomAttributes.Contains(attributeName))
                {
                    return true;
                }
            }

            if (filter.Multicast)
            {
                // Multicast attributes on an enclosing type reach its members, so the declaring
                // type is checked. The reference comparison stops the recursion when the declaring
                // type is the element itself. Because the declaring type is a CodeType, the type
                // overload is chosen, and that overload may also climb base classes.
                var declaringType = codeElement.GetDeclaringType();

                if (declaringType != null && (object) declaringType != codeElement && CheckCustomAttributes(context, filter, declaringType, cancellationToken))
                {
                    return true;
                }
            }

            if (filter.UseAspectReferences)
            {
                var project = codeElement.GetProject();

                if ( project == null )
                {
                    return false;
                }

                // The adapter is chosen by the file's language GUID string, so a file code model
                // whose Language is not a GUID would throw here.
                var languageAdapter = this.languageAdapterFactory.Value.GetLanguageAdapter( new Guid( context.FileCodeModel.Language ) );

                // There are two ways to check whether a declaration has an aspect.
                // One is to use the code model (it has the issue, that it reports declarations with aspects as if they would be decorated directly,
                // so we use the namespace to distinguish between aspects and custom attributes).
                // The other is to use the compile-time project model and aspect weaver reports and to find
                // aspect references that apply to the given code element.
                var declarationId = languageAdapter.GetDeclarationInfoName( codeElement );
                // Aspect references are keyed by assembly name and declaration identifier; without
                // either, no lookup is possible and the answer is false.
                var assemblyname = project.GetAssemblyName();

                if ( assemblyname == null || declarationId == null )
                {
                    return false;
                }

                // A reference matches when the full name of its advice declaration is in the
                // filter's attribute set. References without an advice declaration are ignored.
                var aspectReferences = this.modelService.Value.Solution.FindAspectReferences( assemblyname, declarationId );
                if ( aspectReferences != null )
                {
                    if (aspectReferences.Any( reference => reference.AdviceDeclaration != null && filter.CustomAttributes.Contains(reference.AdviceDeclaration.FullName) ))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reading FullName may throw while an attribute is unresolved; any exception becomes null,
        /// which callers treat as no match.
        /// </summary>
        private string GetFullName( CodeAttribute2 attribute )
        {
            try
            {
                return attribute.FullName;
            }
            catch ( Exception )
            {
                return null;
            }
        }

        private static bool IsAutomaticProperty( CodeProperty2 property )
        {
            return IsAutomaticAccessor( property.Getter ) || IsAutomaticAccessor( property.Setter );
        }

        private static bool IsAutomaticAccessor( CodeFunction function )
        {
            if ( function == null )
            {
                return false;
            }

            var functionText = function.StartPoint.CreateEditPoint().GetText( function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset );
            return !functionText.Contains( @"{" );
        }

        #endregion

        /// <summary>
        /// No asynchronous work is done: the context is built at once and returned as an already
        /// completed task.
        /// </summary>
        public Task<QuickActionContext> CreateContext( IVsHierarchy hierarchy, FileCodeModel fileCodeModel, CodeElement codeElement, object buffer, CancellationToken cancellationToken )
        {
            return Task.FromResult<QuickActionContext>( new DteQuickActionContext( hierarchy, fileCodeModel, codeElement ) );
        }

        /// <summary>
        /// Runs the typed eligibility check through the base class's IsEligible. A transient code
        /// model failure during the check makes the rule ineligible instead of raising an error.
        /// </summary>
        bool IQuickActionContextFilterEvaluator.IsEligible( QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken )
        {
            try
            {
                var dteContext = (DteQuickActionContext) context;
                return this.IsEligible( dteContext, rule, cancellationToken );
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }
        }

        /// <summary>
        /// All four accessor function kinds count, covering the let and assign forms as well as get
        /// and set; any non-function element gives false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, PropertyAccessorFilter filter, CancellationToken cancellationToken )
        {
            var codeFunction = context.CodeElement as CodeFunction;
            if ( codeFunction == null )
            {
                return false;
            }

            switch ( codeFunction.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                case vsCMFunction.vsCMFunctionPropertyLet:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionPropertyAssign:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Classes report abstractness directly. A property counts as abstract when its getter or
        /// its setter must be implemented. Any other kind, or a COM or transient code model
        /// failure, gives false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsAbstractFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Declaration )
            {
                return false;
            }

            try
            {
                // GetKindSafe is used here, and the casts below depend on the kind it reports
                // matching the element's actual interface.
                var kind = context.CodeElement.GetKindSafe();
                switch ( kind )
                {
                    case vsCMElement.vsCMElementClass:
                        var codeClass = (CodeClass2) context.CodeElement;
                        return codeClass.IsAbstract;

                    case vsCMElement.vsCMElementProperty:
                        var codeProperty = (CodeProperty2) context.CodeElement;
                        return ( codeProperty.Getter != null && codeProperty.Getter.MustImplement ) ||
                               ( codeProperty.Setter != null && codeProperty.Setter.MustImplement );
                }
            }
            catch ( COMException )
            {
                return false;
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }

            return false;
        }
    }
}
