/*
 * Evaluates quick-action rule filters against a code element from the Visual Studio DTE code
 * model. CreateContext wraps a hierarchy, file code model and element into a
 * DteQuickActionContext, and the explicit IsEligible casts a general context back to that type
 * before handing it to the inherited IsEligible. Each Evaluate overload answers one filter kind.
 * Most of them first require a CodeElement context and turn transient code-model exceptions into
 * false. Base-type and custom-attribute checks recurse through the Bases of types, and attribute
 * checks can also consult aspect references through the lazily loaded model service and language
 * adapter factory.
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
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// The class is immutable, so its three service fields are set once in the constructor and
    /// never reassigned.
    /// </summary>
    [Immutable]
    [Export( typeof (IQuickActionContextFilterEvaluator) )]
    [Export( typeof (DteQuickActionContextEvaluator) )]
    internal class DteQuickActionContextEvaluator : QuickActionFilterEvaluator<DteQuickActionContext>,
                                                    IQuickActionContextFilterEvaluator
    {
        /// <summary>
        /// Lazy, so the model service is only resolved when an attribute filter with
        /// UseAspectReferences reaches the aspect-reference lookup.
        /// </summary>
        [Reference] private readonly Lazy<IModelService> modelService;
        /// <summary>
        /// Also lazy: it is resolved only on the same aspect-reference path, to map a code element
        /// to its declaration name for the element's language.
        /// </summary>
        [Reference] private readonly Lazy<Services.Language.ILanguageAdapterFactory> languageAdapterFactory;
        /// <summary>
        /// Used only by CreateContext to turn a hierarchy into ProjectInfo.
        /// </summary>
        [Reference] private readonly IQuickActionContextProjectTable projectTable;

        [ImportingConstructor]
        public DteQuickActionContextEvaluator( Lazy<IModelService> modelService, Lazy<Services.Language.ILanguageAdapterFactory> languageAdapterFactory,
                                               IQuickActionContextProjectTable projectTable )
        {
            this.modelService = modelService;
            this.languageAdapterFactory = languageAdapterFactory;
            this.projectTable = projectTable;
        }

        /// <summary>
        /// Both tests must pass. The declaration kind must share at least one flag with the rule's
        /// acceptable targets, and the element's attributes must satisfy the rule's acceptable
        /// attributes. For example, a method context tested against a rule whose targets cover only
        /// fields and properties gives a bitwise AND of 0, so the result is false.
        /// </summary>
        protected override bool IsEligibleImpl( DteQuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken )
        {
            if ( ( context.DeclarationKind & rule.AcceptableTargets ) == 0
                 ||
                 !MulticastAttributesComparer.CompareAttributes( rule.AcceptableAttributes, context.CodeElement ) )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works on the element itself when it is a type, and otherwise on its declaring type. A
        /// method inside class Foo is therefore judged by Foo's bases and interfaces. An element
        /// with no declaring type yields false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, BaseTypeFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            var codeType = context.CodeElement as CodeType ?? context.CodeElement.GetDeclaringType();
            if ( codeType != null )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( Matches( filter, codeType, cancellationToken ) )
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns true when a base or implemented interface has a FullName in targetTypes. The
        /// type's own name is never compared. Direct bases are checked first, then interfaces, and
        /// only then, when checkBaseTypes is set, the search recurses into each base. Example: for
        /// C : B and B : A with targets {A}, C's direct base B misses and C has no interfaces. The
        /// recursion into B then finds A and returns true. With checkBaseTypes false the same call
        /// returns false.
        /// </summary>
        private bool IsAssignableTo( CodeType sourceType, ISet<string> targetTypes, bool checkBaseTypes, CancellationToken cancellationToken )
        {
            CodeElements interfaces;
            CodeClass codeClass;
            CodeStruct codeStruct;

            // Only classes and structs expose ImplementedInterfaces. For any other kind of type,
            // interfaces stays null and the interface loop is skipped.
            if ( ( codeClass = sourceType as CodeClass ) != null )
            {
                interfaces = codeClass.ImplementedInterfaces;
            }
            else if ( ( codeStruct = sourceType as CodeStruct ) != null )
            {
                interfaces =
                    codeStruct.ImplementedInterfaces;
            }
            else
            {
                interfaces = null;
            }

            // Bases elements that are not CodeType instances are ignored. The same rule applies in
            // the interface and recursive loops below.
            foreach ( CodeElement sourceTypeBaseElement in sourceType.Bases.GetEnumeratorSafe() )
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sourceTypeBase = sourceTypeBaseElement as CodeType;
                if ( sourceTypeBase != null )
                {
                    if ( targetTypes.Contains( sourceTypeBase.FullName ) )
                    {
                        return true;
                    }
                }
            }

            if ( interfaces != null )
            {
                foreach ( CodeElement sourceTypeInterfaceElement in interfaces.GetEnumeratorSafe() )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var sourceInterface = sourceTypeInterfaceElement as CodeType;
                    if ( sourceInterface != null )
                    {
                        if ( targetTypes.Contains( sourceInterface.FullName ) )
                        {
                            return true;
                        }
                    }
                }
            }

            // This second pass over Bases runs only after every direct base and interface has
            // missed, so shallow matches are found before the deeper walk.
            if ( checkBaseTypes )
            {
                foreach ( CodeElement sourceTypeBaseElement in sourceType.Bases.GetEnumeratorSafe() )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var sourceTypeBase = sourceTypeBaseElement as CodeType;
                    if ( sourceTypeBase != null )
                    {
                        // Always passes true, so the recursion continues through the whole
                        // ancestor chain until it finds a match or runs out of bases.
                        if ( IsAssignableTo( sourceTypeBase, targetTypes, true, cancellationToken ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// filter.Inherited decides whether ancestors beyond the direct bases and interfaces are
        /// searched.
        /// </summary>
        private bool Matches( BaseTypeFilter filter, CodeType codeType, CancellationToken cancellationToken )
        {
            return IsAssignableTo( codeType, filter.BaseTypes, filter.Inherited, cancellationToken );
        }

        /// <summary>
        /// Types go to the CodeType overload, which can also climb base classes. All other elements
        /// go to the CodeElement overload, which checks only the element and, if the filter asks
        /// for it, its declaring type and aspect references.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, CustomAttributeFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            var codeType = context.CodeElement as CodeType;
            return codeType != null
                       ? this.CheckCustomAttributes( context, filter, codeType, cancellationToken )
                       : this.CheckCustomAttributes( context, filter, context.CodeElement, cancellationToken );
        }

        /// <summary>
        /// No ContextKind check is made here. Any variable element passes. A property passes only
        /// when the IsAutomaticProperty extension accepts it. Every other element kind fails.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken )
        {
            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementVariable:
                    // Most variables are fields
                    return true;

                case vsCMElement.vsCMElementProperty:
                    // Automatic property are enabled
                    return ( (CodeProperty2) context.CodeElement ).IsAutomaticProperty();

                default:
                    return false;
            }
        }

        /// <summary>
        /// Elements that are not properties pass unchanged, so a field or method returns true. A
        /// property passes only if it has a setter, so a get-only property returns false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, HasSetterFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementProperty )
            {
                return true;
            }

            if ( ( (CodeProperty) context.CodeElement ).Setter == null )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Public, project-level and the two combined protected/internal access levels always
        /// count. Any other access level still passes when the function name contains a dot. For
        /// example, a private function named "A.B" returns true, while a private "Run" returns
        /// false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, BoundaryMemberFilter filter, CancellationToken cancellationToken )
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

            return codeFunction.Name.Contains( "." );
        }

        /// <summary>
        /// Only parameter elements can match. The out flag comes from the IsOut extension.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsOutParameterFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement
                 ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementParameter )
            {
                return false;
            }


            return ( (CodeParameter) context.CodeElement ).IsOut();
        }

        /// <summary>
        /// Same shape as the out-parameter check, but reads the IsRef extension instead.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, IsRefParameterFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement
                 ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementParameter )
            {
                return false;
            }

            return ( (CodeParameter) context.CodeElement ).IsRef();
        }

        /// <summary>
        /// Static-ness is read from IsShared on functions, events, properties and variables. Any
        /// other kind, such as a class or parameter, returns false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, StaticMemberFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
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
        /// Compares the full name of the element's type against the filter set as an exact string
        /// membership test. A missing type throws TransientCodeModelException, which is treated as
        /// no match.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, LocationTypeFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            try
            {
                var codeTypeRef = (CodeTypeRef2) context.CodeElement.GetElementType();
                string codeTypeRefType = codeTypeRef.AsFullName;

                return filter.Types.Contains( codeTypeRefType );
            }
            catch ( TransientCodeModelException )
            {
                // GetElementType sometimes throws when there is no type information.
                return false;
            }
        }


        /// <summary>
        /// Climbs all ancestors of the element's type. As in IsAssignableTo, the type's own full
        /// name is not compared, only its bases and interfaces.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, LocationBaseTypeFilter filter, CancellationToken cancellationToken )
        {
            var codeTypeRef = (CodeTypeRef2) context.CodeElement.GetElementType();
            return this.IsAssignableTo( codeTypeRef.CodeType, filter.Types, true, cancellationToken );
        }

        /// <summary>
        /// Matches the element's simple Name exactly against the filter's set.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, LocationNameFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            string name = context.CodeElement.Name;

            return filter.Names.Contains( name );
        }

        /// <summary>
        /// Reference-ness comes from the IsReferenceType extension on the element's type. Transient
        /// code-model failures count as not a reference type.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, ReferenceTypeLocationFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            try
            {
                var value = context.CodeElement.GetElementType();
                bool isReferenceType = value.IsReferenceType();

                return isReferenceType;
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }
        }

        /// <summary>
        /// Only functions can match. Property getters pass only when their parent is an event.
        /// Constructors, property setters and destructors always fail. Every other function is void
        /// when its return type kind is vsCMTypeRefVoid.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, VoidReturnTypeFilter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement )
            {
                return false;
            }

            if ( context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
            {
                return false;
            }

            CodeFunction codeFunction = (CodeFunction) context.CodeElement;
            switch ( codeFunction.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:

                    // This is a workaround for a VS limitation: in VB, we can't get the CodeElementKind of field-event handlers
                    // or (in C#) lambda expressions. The only workaround we've found was to check whether the parent is an event.
                    // Don't move this check inside the catch TransientCodeModelException block, because CodeEvents may throw
                    // an exception in the try block.
                    return codeFunction.Parent is CodeEvent;

                case vsCMFunction.vsCMFunctionConstructor:

                    // VS returns null for the TypeKind for some constructors.
                    return false;

                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionDestructor:

                    return false;
            }

            // Reading the return type can throw. Both transient and COM failures are reported as
            // not void instead of propagating.
            try
            {
                bool isVoid;

                if ( ( codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertySet ) ||
                     ( codeFunction.GetTypeSafe().TypeKind == vsCMTypeRef.vsCMTypeRefVoid ) )
                {
                    isVoid = true;
                }
                else
                {
                    isVoid = false;
                }

                return isVoid;
            }
            catch ( TransientCodeModelException )
            {
                return false;
            }
            catch ( COMException )
            {
                // With VC++ 2012, we got this exception after a succession of refactoring (replace "int" with "string") followed by
                // undo several times:
                // "System.Runtime.InteropServices.COMException: Invalid indirection (Exception from HRESULT: 0x89020003)
                // at EnvDTE80.CodeElement2.get_StartPoint()
                // at EnvDTE80.CodeElement2.GetStartPoint(vsCMPart Part)"
                return false;
            }
        }

        /// <summary>
        /// Constructors and property accessors are excluded up front. Any other function returns
        /// true on the first parameter that is out or ref. A function with no parameters returns
        /// false.
        /// </summary>
        protected override bool Evaluate( DteQuickActionContext context, HasByRefParameter filter, CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.CodeElement
                 ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
            {
                return false;
            }

            CodeFunction codeFunction = (CodeFunction) context.CodeElement;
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
                foreach ( CodeParameter param in codeFunction.Parameters.GetSafeEnumerable<CodeParameter>() )
                {
                    // Cancellation is checked once per parameter, so a long parameter list can be
                    // abandoned part way through.
                    cancellationToken.ThrowIfCancellationRequested();
                    if ( param.IsOut() || param.IsRef() )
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
        /// Tests only the runtime type of the element. The ContextKind is not checked.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, IsInterfaceFilter filter, CancellationToken cancellationToken)
        {
            return context.CodeElement is CodeInterface;
        }

        /// <summary>
        /// Returns null when the element has no declaring type. Otherwise it builds a new context
        /// for that type with rebuilt project information and the same file code model, so filters
        /// can be re-run against the enclosing type.
        /// </summary>
        protected override DteQuickActionContext GetDeclaringTypeContext( DteQuickActionContext context )
        {
            var declaringType = context.CodeElement.GetDeclaringType();
            if ( declaringType == null )
            {
                return null;
            }

            return new DteQuickActionContext( new ProjectInfo( context.Hierarchy, context.Solution, context.TargetProjects, context.TargetProjectInfos ), context.FileCodeModel,
                                              (CodeElement) declaringType );
        }

        /// <summary>
        /// Verifies that a given <see cref="CodeType"/> and/or its ancestors has a given set of custom attributes.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="filter">The custom attribute filter </param>
        /// <param name="codeType">The type whose custom attributes, or those of its ancestors, must be verified.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>True if the type has the specified custom attribute, otherwise false.</returns>
        private bool CheckCustomAttributes( DteQuickActionContext context, CustomAttributeFilter filter, CodeType codeType, CancellationToken cancellationToken )
        {
            // The element-level check runs first and already covers direct attributes, multicast
            // from the declaring type and aspect references. Base classes are only searched when
            // that check fails.
            if ( this.CheckCustomAttributes( context, filter, (CodeElement) codeType, cancellationToken ) )
            {
                return true;
            }

            if ( filter.Inherited )
            {
                // Only classes walk their base chain. Interfaces, structs and other types stop
                // here with false.
                if ( !( codeType is CodeClass ) )
                {
                    return false;
                }

                IList<CodeElement> bases;

                try
                {
                    // Bases is copied into an array inside the try block, so enumeration failures
                    // surface here as false instead of in the loop below.
                    bases = codeType.Bases.ToArray();
                }
                catch ( TransientCodeModelException )
                {
                    return false;
                }
                catch ( InvalidOperationException )
                {
                    return false;
                }

                // A base may come back either as a CodeType or as a CodeTypeRef. A CodeTypeRef is
                // resolved through its CodeType, and a base that cannot be resolved is skipped.
                foreach ( var @base in bases )
                {
                    var baseType = @base as CodeType;
                    if ( baseType == null )
                    {
                        var baseTypeRef = @base as CodeTypeRef;
                        if ( baseTypeRef != null )
                        {
                            baseType = baseTypeRef.CodeType;
                        }
                    }

                    if ( baseType != null )
                    {
                        // This calls the CodeType overload again, so with Inherited set the search
                        // climbs every class ancestor, checking each one fully.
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
        /// Checks in a fixed order and stops at the first hit: the element's own attributes, then
        /// the declaring type when Multicast is set, then aspect references when
        /// UseAspectReferences is set. Namespaces always fail.
        /// </summary>
        private bool CheckCustomAttributes( DteQuickActionContext context, CustomAttributeFilter filter, CodeElement codeElement, CancellationToken cancellationToken )
        {
            var codeNamespace = codeElement as CodeNamespace;
            if ( codeNamespace != null )
            {
                return false;
            }

            foreach ( CodeAttribute2 attribute in codeElement.GetAttributes() )
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Attributes whose name cannot be read give null and are skipped instead of ending
                // the loop.
                var fullName = this.GetFullName( attribute );

                if ( fullName != null && filter.CustomAttributes.Contains( fullName ) )
                {
                    return true;
                }
            }

            if ( filter.Multicast )
            {
                CodeType codeType = codeElement.GetDeclaringType();
                // The codeType != codeElement guard stops a type from re-checking itself as its
                // own declaring type, which would otherwise recurse without end.
                if ( codeType != null && codeType != codeElement &&
                     this.CheckCustomAttributes( context, filter, codeType, cancellationToken ) )
                {
                    return true;
                }
            }

            if ( filter.UseAspectReferences )
            {
                // Each of the four inputs to the aspect lookup can be missing: project, language
                // adapter input, declaration name and assembly name. A missing project or name
                // ends the check with false.
                var project = codeElement.GetProject();

                if ( project == null )
                {
                    return false;
                }

                // The file code model's Language string is parsed as a GUID to pick the adapter. A
                // string that is not in GUID format makes the Guid constructor throw.
                var languageAdapter = languageAdapterFactory.Value.GetLanguageAdapter( new Guid( context.FileCodeModel.Language ) );

                var declarationIdName = languageAdapter.GetDeclarationInfoName( codeElement );
                var assemblyName = DteHelpers.GetAssemblyName( project );

                if ( assemblyName == null || declarationIdName == null )
                {
                    return false;
                }

                var aspectReferences = this.modelService.Value.Solution.FindAspectReferences( assemblyName, declarationIdName );

                if ( aspectReferences != null )
                {
                    // A reference with no advice declaration is ignored. Otherwise the advice
                    // declaration's full name must appear in the filter's attribute set.
                    if ( aspectReferences.Any( reference => reference.AdviceDeclaration != null && filter.CustomAttributes.Contains( reference.AdviceDeclaration.FullName ) ) )
                    {
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Any exception while reading FullName is turned into null, which makes the caller skip
        /// that attribute.
        /// </summary>
        private string GetFullName(CodeAttribute2 attribute)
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

        private static bool IsAutomaticProperty(CodeProperty2 property)
        {
            return IsAutomaticAccessor(property.Getter) || IsAutomaticAccessor(property.Setter);
        }

        private static bool IsAutomaticAccessor(CodeFunction function)
        {
            if (function == null)
                return false;

            return !function.StartPoint.CreateEditPoint().GetText(function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset).Contains("{");
        }

        /// <summary>
        /// Looks up project information for the hierarchy through the project table. When found,
        /// the new context is returned as an already completed task, since no asynchronous work is
        /// done here.
        /// </summary>
        public Task<QuickActionContext> CreateContext( IVsHierarchy hierarchy, FileCodeModel fileCodeModel, CodeElement codeElement, object buffer, CancellationToken cancellationToken )
        {
            ProjectInfo projectInfo;
            if ( !QuickActionContextFactoryHelpers.TryGetProjectInfo( hierarchy, this.projectTable, out projectInfo ) )
            {
                return null;
            }

            var context = new DteQuickActionContext( projectInfo, fileCodeModel, codeElement );
            return Task.FromResult<QuickActionContext>( context );
        }

        /// <summary>
        /// The cast throws InvalidCastException for contexts that are not DTE contexts. Only
        /// TransientCodeModelException is caught and reported as ineligible.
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
                // This means that the code model is behind the document version. This is a temporary
                // exception that can be ignored. We'll retry later.
                return false;
            }
        }

        /// <summary>
        /// Any of the four property accessor function kinds counts. This includes Let and Assign,
        /// so a property accessor in any form passes, while ordinary methods and non-functions
        /// fail.
        /// </summary>
        protected override bool Evaluate(DteQuickActionContext context, PropertyAccessorFilter filter, CancellationToken cancellationToken)
        {
            var function = context.CodeElement as CodeFunction;
            if ( function == null )
            {
                return false;
            }
            switch ( function.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                case vsCMFunction.vsCMFunctionPropertyLet:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionPropertyAssign:
                    return true;
            }

            return false;
        }
        // works for CodeClass (C#) and CodeClass2 (VB)
        // abstract flag is also set for other elements but doesn't mean anything additionally.
        protected override bool Evaluate( DteQuickActionContext context, IsAbstractFilter filter,
          CancellationToken cancellationToken )
        {
            // Classes report their IsAbstract flag directly. A property counts as abstract when
            // either accessor must be implemented. For example, a property whose getter has
            // MustImplement set and which has no setter returns true.
            if (context.ContextKind != QuickActionContextKind.CodeElement)
            {
                return false;
            }

            try
            {
                // GetKindSafe is used instead of reading Kind directly. COM and transient failures
                // anywhere in the switch result in false.
                switch (context.CodeElement.GetKindSafe())
                {
                    // abstract is meaningfull only for these two elements
                    case vsCMElement.vsCMElementClass:
                        return ((CodeClass2)context.CodeElement).IsAbstract;
                    case vsCMElement.vsCMElementProperty:
                        CodeProperty2 property = (CodeProperty2)context.CodeElement;
                        return (property.Getter != null && property.Getter.MustImplement ||  // get / set operation is virtual in only one accessor
                                property.Setter != null && property.Setter.MustImplement);
                }
            }
            catch (COMException)
            {
                return false;
            }
            catch (TransientCodeModelException)
            {
                return false;
            }
            return false;
        }
    }
}
