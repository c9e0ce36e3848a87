/*
 * Decides, through Visual Studio's EnvDTE code model, whether a quick action rule and each of its
 * filters apply to the code element held by a QuickActionContext. CreateContext wraps an element
 * into a context, IsEligibleImpl screens the rule's target kinds, and each Evaluate overload
 * answers for one filter type. Most overloads return false unless the context is of Project kind,
 * and then inspect the element's kind, access, type, parameters, bases or attributes. Base-type
 * and attribute checks recurse through base classes when the filter sets Inherited, and the
 * attribute check can also consult the lazily imported model service for aspects already applied.
 * Loops poll the cancellation token, so a cancelled evaluation ends with an
 * OperationCanceledException rather than a result.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;

#endregion

namespace PostSharp.VisualStudio.Package.Services
{
    /// <summary>
    /// Exported through MEF under the filter-evaluator contract, so importers of
    /// IQuickActionContextFilterEvaluator receive this class.
    /// </summary>
    [Export( typeof(IQuickActionContextFilterEvaluator) )]
    internal class Vs11QuickActionContextEvaluator : QuickActionFilterEvaluator <QuickActionContext>,
                                                     IQuickActionContextFilterEvaluator
    {
        /// <summary>
        /// Lazy so the model service is resolved only when the Multicast branch of the attribute
        /// check first asks the solution for aspect references.
        /// </summary>
        [Import]
        private Lazy <IModelService> modelService;

        #region Overrides of QuickActionFilterEvaluator<QuickActionContext>

        /// <summary>
        /// Outside Project contexts the rule needs at least one bit of 0x4800 in AcceptableTargets.
        /// In Project contexts a namespace needs bit 0x4000; any other element needs its
        /// DeclarationKind to share a bit with the rule's targets and its attributes to match the
        /// rule's AcceptableAttributes through MulticastAttributesComparer.
        /// </summary>
        protected override bool IsEligibleImpl( QuickActionContext context, IQuickActionRule rule,
                                                CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
            {
                // Bitwise AND: any single bit of the mask present in the rule's targets is enough
                // to pass this test.
                if ( ((int) rule.AcceptableTargets & 0x4800) == 0 )
                    return false;
            }
            else
            {
                if ( context.CodeElement.Kind == vsCMElement.vsCMElementNamespace )
                {
                    if ( ((int) rule.AcceptableTargets & 0x4000) == 0 )
                        return false;
                }
                else if ( (context.DeclarationKind & rule.AcceptableTargets) == 0 ||
                          !MulticastAttributesComparer.CompareAttributes(
                              rule.AcceptableAttributes,
                              context.CodeElement ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the element itself when it is a type, otherwise its declaring type; an element with
        /// neither yields false.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, BaseTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            // The ?? fallback lets a member or parameter be judged by the type that contains it.
            CodeType type = context.CodeElement as CodeType ?? context.CodeElement.GetDeclaringType();

            if ( type != null )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( this.Matches( filter, type, cancellationToken ) )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks direct bases, then directly implemented interfaces for classes and structs, by
        /// exact full name against filter.BaseTypes. Only when nothing matches and Inherited is set
        /// does it recurse into each base. Example: C derives from B, B from A, BaseTypes holds A's
        /// full name, Inherited is set: C's bases give only B, a miss; recursion into B finds A and
        /// returns true.
        /// </summary>
        private bool Matches( BaseTypeFilter filter, CodeType codeType, CancellationToken cancellationToken )
        {
            CodeElements interfacesList;
            var @class = codeType as CodeClass;
            if ( @class != null )
                interfacesList = @class.ImplementedInterfaces;
            else
            {
                var @struct = codeType as CodeStruct;
                // Other type kinds, such as interfaces, leave the list null so the interface loop
                // below is skipped.
                interfacesList = @struct != null ? @struct.ImplementedInterfaces : null;
            }

            // Bases is enumerated twice: here for direct name hits and again below for recursion.
            var enumerator = codeType.Bases.GetEnumeratorSafe();
            while ( enumerator.MoveNext() )
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Base entries that are not CodeType are skipped rather than failing.
                var type = enumerator.Current as CodeType;
                if ( type != null && filter.BaseTypes.Contains( type.FullName ) )
                    return true;
            }

            if ( interfacesList != null )
            {
                enumerator = interfacesList.GetEnumeratorSafe();
                while ( enumerator.MoveNext() )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var type = enumerator.Current as CodeType;
                    if ( type != null && filter.BaseTypes.Contains( type.FullName ) )
                        return true;
                }
            }

            // Recursion goes through Bases only, so interfaces of base types are seen but
            // interfaces are never walked for their own bases.
            if ( filter.Inherited )
            {
                enumerator = codeType.Bases.GetEnumeratorSafe();
                while ( enumerator.MoveNext() )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var type = enumerator.Current as CodeType;
                    if ( type != null && this.Matches( filter, type, cancellationToken ) )
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Types go through the overload that also walks base classes; every other element is
        /// checked through the CodeElement overload.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, CustomAttributeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            var codeType = context.CodeElement as CodeType;
            return codeType != null
                       ? CheckCustomAttributes( context, filter, codeType, cancellationToken )
                       : CheckCustomAttributes( context, filter, context.CodeElement, cancellationToken );
        }

        /// <summary>
        /// Only the declaring type's attributes count; the reference comparison rules out the case
        /// where GetDeclaringType hands back the element itself, so a type is never judged by its
        /// own attributes here.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, DeclaringTypeCustomAttributeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            CodeType type = context.CodeElement.GetDeclaringType();
            return type != null && (object) type != context.CodeElement &&
                   CheckCustomAttributes( context, filter, type, cancellationToken );
        }

        /// <summary>
        /// Performs no ContextKind test. Fields (variables) always match, properties only when
        /// IsAutomaticProperty holds, everything else fails.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, FieldOrAutomaticPropertyFilter filter,
                                          CancellationToken cancellationToken )
        {
            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementVariable:
                    return true;

                case vsCMElement.vsCMElementProperty:
                    // The cast depends on Kind having been confirmed as a property in the case
                    // label.
                    CodeProperty2 codeProperty = (CodeProperty2) context.CodeElement;
                    return codeProperty.IsAutomaticProperty();

                default:
                    return false;
            }
        }

        /// <summary>
        /// Any element that is not a property passes; a property passes only when it has a setter.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, HasSetterFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            vsCMElement kind = context.CodeElement.Kind;

            return kind != vsCMElement.vsCMElementProperty ||
                   ( (CodeProperty) context.CodeElement ).Setter != null;
        }

        /// <summary>
        /// Only CodeFunction2 elements qualify. Public, project, project-or-protected and
        /// assembly-or-family access match at once.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, BoundaryMemberFilter filter,
                                          CancellationToken cancellationToken )
        {
            var method = context.CodeElement as CodeFunction2;
            if ( method == null )
                return false;

            switch ( method.Access )
            {
                case vsCMAccess.vsCMAccessPublic:
                case vsCMAccess.vsCMAccessProject:
                case vsCMAccess.vsCMAccessProjectOrProtected:
                case vsCMAccess.vsCMAccessAssemblyOrFamily:
                    return true;
            }

            // Other accesses still match when the name contains a dot, e.g. a method named
            // "IDisposable.Dispose".
            return method.Name.Contains( "." );
        }

        protected override bool Evaluate( QuickActionContext context, IsOutParameterFilter filter,
                                          CancellationToken cancellationToken )
        {
            // Limited to parameter elements in Project contexts; anything else is false before the
            // cast.
            if ( context.ContextKind != QuickActionContextKind.Project ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementParameter )
                return false;

            var kind = (CodeParameter) context.CodeElement;

            return kind.IsOut();
        }

        protected override bool Evaluate( QuickActionContext context, StaticMemberFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementFunction:
                    // IsShared is the code model's flag for a static member; each case casts to
                    // the interface matching its Kind.
                    return ( (CodeFunction2) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementEvent:
                    return ( (CodeEvent) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementProperty:
                    return ( (CodeProperty2) context.CodeElement ).IsShared;

                case vsCMElement.vsCMElementVariable:
                    return ( (CodeVariable2) context.CodeElement ).IsShared;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the full name of the element's type with filter.Types by exact string
        /// containment.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, LocationTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            CodeTypeRef2 type = (CodeTypeRef2) context.CodeElement.GetElementType();

            string typeFullName = context.CodeElement.GetElementType().AsFullName;

            return filter.Types.Contains( typeFullName );
        }

        protected override bool Evaluate( QuickActionContext context, ReferenceTypeLocationFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project )
                return false;

            // The reference-type decision is left entirely to
            // CodeElementExtensions.IsReferenceType on the element's type.
            return CodeElementExtensions.IsReferenceType( context.CodeElement.GetElementType() );
        }

        /// <summary>
        /// Only functions are considered. Constructors, destructors and property setters fail, a
        /// property getter passes only when its parent is a CodeEvent, and any other function
        /// passes when its return type kind is void.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, VoidReturnTypeFilter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
                return false;

            var func = (CodeFunction) context.CodeElement;


            switch ( func.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                    return func.Parent is CodeEvent;

                case vsCMFunction.vsCMFunctionConstructor:
                    return false;

                case vsCMFunction.vsCMFunctionDestructor:
                    return false;

                case vsCMFunction.vsCMFunctionPropertySet:
                    return false;

                default:

                    // Reading the return type can throw TransientCodeModelException or
                    // COMException; both are treated as a non-void result.
                    try
                    {
                        return func.FunctionKind == vsCMFunction.vsCMFunctionPropertySet ||
                               func.GetTypeSafe().TypeKind == vsCMTypeRef.vsCMTypeRefVoid;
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
        /// Plain methods only: accessors, constructors and destructors return false. Any stops at
        /// the first out or ref parameter, so later parameters are not read.
        /// </summary>
        protected override bool Evaluate( QuickActionContext context, HasByRefParameter filter,
                                          CancellationToken cancellationToken )
        {
            if ( context.ContextKind != QuickActionContextKind.Project ||
                 context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
                return false;

            var func = (CodeFunction) context.CodeElement;

            switch ( func.FunctionKind )
            {
                case vsCMFunction.vsCMFunctionPropertyGet:
                case vsCMFunction.vsCMFunctionPropertySet:
                case vsCMFunction.vsCMFunctionConstructor:
                case vsCMFunction.vsCMFunctionDestructor:
                    return false;
            }

            try
            {
                return func.Parameters.GetSafeEnumerable <CodeParameter>().Any(
                    p =>
                        {
                            // Polled once per parameter, inside the predicate, so long parameter
                            // lists can be cancelled midway.
                            cancellationToken.ThrowIfCancellationRequested();

                            return p.IsOut() || p.IsRef();
                        } );
            }
            catch ( TransientCodeModelException )
            {
                // Code model failures during enumeration count as no by-ref parameter instead of
                // propagating.
                return false;
            }
            catch ( COMException )
            {
                return false;

            }
        }

        #endregion

        /// <summary>
        /// Checks the type's own attributes first; when Inherited is set, it visits each base of a
        /// class, whether a CodeType or a CodeTypeRef resolved to its CodeType, through this same
        /// overload, so the whole class chain is searched.
        /// </summary>
        private bool CheckCustomAttributes( QuickActionContext context, CustomAttributeFilter filter,
                                            CodeType codeType, CancellationToken cancellationToken )
        {
            // Check this type attributes.
            if ( this.CheckCustomAttributes( context, filter, (CodeElement) codeType, cancellationToken ) )
                return true;

            // Check base types for inherited attribute.
            if ( filter.Inherited )
            {
                // Structs, interfaces and other non-class types stop here without any base walk.
                var @class = codeType as CodeClass;
                if ( @class == null )
                    return false;

                IList <CodeElement> elements;

                try
                {
                    // Bases is copied into an array first; an InvalidOperationException during the
                    // copy yields false.
                    elements = codeType.Bases.ToArray();
                }
                catch ( InvalidOperationException )
                {
                    return false;
                }
                
                foreach ( var element in elements )
                {
                    var baseType = element as CodeType;
                    if ( baseType == null )
                    {
                        var baseReference = element as CodeTypeRef;
                        if ( baseReference != null )
                            baseType = baseReference.CodeType;
                    }

                    if ( baseType != null && this.CheckCustomAttributes( context, filter, baseType, cancellationToken ) )
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches when any attribute's trimmed name is in filter.CustomAttributes. With Multicast
        /// set it then defers to the declaring type, or, for an element without a distinct
        /// declaring type, looks up aspects already recorded against its full name.
        /// </summary>
        private bool CheckCustomAttributes( QuickActionContext context, CustomAttributeFilter filter,
                                            CodeElement codeElement, CancellationToken cancellationToken )
        {
            // Check this type code attributes.
            var attributes = codeElement.GetAttributes();
            // Each attribute is cast to CodeAttribute2 by the foreach, and the token is checked
            // before each name comparison.
            foreach ( CodeAttribute2 attribute in attributes )
            {
                cancellationToken.ThrowIfCancellationRequested();

                var trimmedAttributeName = NameUtils.GetTrimmedAttributeName( attribute.Name );

                if ( filter.CustomAttributes.Contains( trimmedAttributeName ) )
                    return true;
            }

            // Check existing aspects.
            if ( filter.Multicast )
            {
                var declaringType = codeElement.GetDeclaringType();
                // The reference comparison stops endless recursion when GetDeclaringType returns
                // the element itself.
                if ( declaringType != null && (object) declaringType != codeElement )
                {
                    // Calls the CodeType overload, so the declaring type's bases are also searched
                    // when Inherited is set, and the aspect lookup below is skipped for this
                    // element.
                    return this.CheckCustomAttributes( context, filter, declaringType, cancellationToken );
                }
                else
                {
                    // A null result from FindAspectReferences is treated as no match.
                    var references = this.modelService.Value.Solution.FindAspectReferences( codeElement.FullName );
                    if ( references != null )
                    {
                        // Only AspectTargetInfo entries count; each aspect class name is trimmed
                        // the same way as attribute names so both compare against one set.
                        if (
                            references.OfType <AspectTargetInfo>().Any(
                                reference =>
                                filter.CustomAttributes.Contains(
                                    NameUtils.GetTrimmedAttributeName( reference.AspectClass.AspectClassDeclaration.FullName ) ) ) )
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A property counts as automatic when either its getter or its setter has no brace in its
        /// text.
        /// </summary>
        private static bool IsAutomaticProperty( CodeProperty2 property )
        {
            return IsAutomaticAccessor( property.Getter ) || IsAutomaticAccessor( property.Setter );
        }

        /// <summary>
        /// Reads the accessor's source text from its start point for the length between its end and
        /// start offsets; text without "{" counts as automatic. Example: "get;" contains no brace
        /// and returns true, while "get { return x; }" returns false.
        /// </summary>
        private static bool IsAutomaticAccessor( CodeFunction function )
        {
            if ( function == null )
                return false;

            var text =
                function.StartPoint.CreateEditPoint().GetText( function.EndPoint.AbsoluteCharOffset -
                                                               function.StartPoint.AbsoluteCharOffset );

            return !text.Contains( "{" );
        }

        #region Implementation of IQuickActionEvaluator<QuickActionContext>

        /// <summary>
        /// Wraps the element in a new context and returns an already completed task, so callers can
        /// await it without further work.
        /// </summary>
        public Task <QuickActionContext> CreateContext( CodeElement codeElement, object buffer,
                                                        CancellationToken cancellationToken )
        {
            var context = new QuickActionContext( codeElement );
            return Task.FromResult( context );
        }

        #endregion
    }
}
