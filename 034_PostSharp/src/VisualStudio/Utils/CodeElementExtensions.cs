/*
 * Extension helpers over the Visual Studio EnvDTE code model that read properties of code elements
 * (kinds, types, attributes, positions, declaring types, project items) and turn code-model
 * failures into TransientCodeModelException. Most of the "Safe" readers pass a lambda to
 * WrapByTransientCodeModelExceptionHandler, which traces and rewraps any exception, while the
 * GetTypeSafe overloads for functions, variables, properties and events rewrap only COMException.
 * GetSafeEnumerable and ToArray copy a live CodeElements collection into a List, sized by
 * GetSafeCount. A few checks (automatic accessors, out and ref parameters) read the element's
 * source text through an EditPoint instead of the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    internal static class CodeElementExtensions
    {
        /// <summary>
        /// True when at least one of the two accessors is automatic. A missing accessor counts as
        /// not automatic, so a get-only auto property still qualifies through its getter.
        /// </summary>
        public static bool IsAutomaticProperty( this CodeProperty2 property )
        {
            return IsAutomaticAccessor( property.Getter ) || IsAutomaticAccessor( property.Setter );
        }

        // This is an AWFULLY clunky way of determining if we are dealing with an auto
        // property, but it's the only way I could find.
        private static bool IsAutomaticAccessor( CodeFunction function )
        {
            // Properties without a getter or setter give a null accessor here.
            if ( function == null )
            {
                return false;
            }

            // Reads the accessor's source text from its start offset to its end offset and calls
            // it automatic when no brace appears. For example, "get;" yields true, while "get {
            // return x; }" yields false.
            return !function.StartPoint
                            .CreateEditPoint()
                            .GetText( function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset )
                            .Contains( "{" );
        }

        /// <summary>
        /// Count is read through the wrapper, so a failing COM call is traced and surfaces as
        /// TransientCodeModelException rather than the raw exception.
        /// </summary>
        public static int GetSafeCount( this CodeElements codeElements )
        {
            var count = WrapByTransientCodeModelExceptionHandler( () => codeElements.Count );
            return count;
        }

        /// <summary>
        /// Returns null for elements whose InfoLocation is not vsCMInfoLocationProject, so
        /// GetProject and GetFileCodeModel then return null as well.
        /// </summary>
        private static ProjectItem GetAnyProjectItem( CodeElement codeElement )
        {
            if ( codeElement.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject )
            {
                return null;
            }

            // When a class has more than one part, the project item of part 1 is used. DTE
            // collections are indexed from 1, so this is the first part rather than whatever item
            // the class element itself reports.
            if ( codeElement is CodeClass2 codeClass && codeClass.Parts != null && codeClass.Parts.GetSafeCount() > 1 )
            {
                return codeClass.Parts.Item( 1 ).ProjectItem;
            }
            else
            {
                return codeElement.ProjectItem;
            }
        }

        // It's faster to use CodeElement.GetStartPoint() instead of using CodeElement.StartPoint,
        // since the C++ addin probably builds the startPoint of a code element on
        // CodeElement.GetStartPoint() method call
        [DebuggerStepThrough]
        public static TextPoint GetStartTextPointStepOver( this CodeElement codeElement, vsCMPart part )
        {
            // Never throws. Any failure from GetStartPoint becomes a null result, which callers
            // must check.
            TextPoint tp;
            try
            {
                tp = codeElement.GetStartPoint( part );
            }
            catch ( Exception )
            {
                try
                {
                    // Reading Name or Kind for the trace can itself fail on a broken element, so
                    // the trace has its own empty catch to keep the null return path intact.
                    TraceUtility.TraceError(
                        "GetStartTextPointStepOver: cannot get the start point of {0} ({1}).",
                        codeElement.Name,
                        codeElement.Kind );
                }
                catch
                {
                }

                tp = null;
            }

            return tp;
        }

        /// <summary>
        /// Null when the element is not in the project's source (see GetAnyProjectItem).
        /// </summary>
        public static Project GetProject( this CodeElement codeElement )
        {
            var projectItem = GetAnyProjectItem( codeElement );
            return projectItem?.ContainingProject;
        }


        public static FileCodeModel GetFileCodeModel( this CodeElement codeElement )
        {
            var projectItem = GetAnyProjectItem( codeElement );
            return projectItem?.FileCodeModel;
        }

        /// <summary>
        /// Classes, interfaces, delegates, arrays, string and object count as reference types.
        /// Structs, enums, primitives, void, pointers, variants and vsCMTypeRefOther do not.
        /// </summary>
        public static bool IsReferenceType( this CodeTypeRef type )
        {
            switch ( type.TypeKind )
            {
                case vsCMTypeRef.vsCMTypeRefOther:
                    return false;

                case vsCMTypeRef.vsCMTypeRefCodeType:
                    {
                        // Only delegate, interface and class kinds are treated as reference types
                        // here. A struct or enum code type falls to the default case and returns
                        // false.
                        var kind = type.CodeType.Kind;

                        switch ( kind )
                        {
                            case vsCMElement.vsCMElementDelegate:
                            case vsCMElement.vsCMElementInterface:
                            case vsCMElement.vsCMElementClass:
                                return true;

                            default:
                                return false;
                        }
                    }

                case vsCMTypeRef.vsCMTypeRefArray:
                case vsCMTypeRef.vsCMTypeRefString:
                case vsCMTypeRef.vsCMTypeRefObject:
                    return true;

                case vsCMTypeRef.vsCMTypeRefVoid:
                case vsCMTypeRef.vsCMTypeRefPointer:
                case vsCMTypeRef.vsCMTypeRefByte:
                case vsCMTypeRef.vsCMTypeRefChar:
                case vsCMTypeRef.vsCMTypeRefShort:
                case vsCMTypeRef.vsCMTypeRefInt:
                case vsCMTypeRef.vsCMTypeRefLong:
                case vsCMTypeRef.vsCMTypeRefFloat:
                case vsCMTypeRef.vsCMTypeRefDouble:
                case vsCMTypeRef.vsCMTypeRefDecimal:
                case vsCMTypeRef.vsCMTypeRefBool:
                case vsCMTypeRef.vsCMTypeRefVariant:
                    return false;
            }

            // A TypeKind outside the listed cases is logged and treated as a value type rather
            // than throwing.
            TraceUtility.TraceWarning( $"CodeTypeRefExtensions.IsReferenceType: Unexpected value for TypeKind: {type.TypeKind}" );
            return false;
        }

        /// <summary>
        /// Only parameters, variables, properties and events are handled. Any other kind, including
        /// functions, throws ArgumentOutOfRangeException, so callers must filter kinds first.
        /// </summary>
        public static CodeTypeRef GetElementType( this CodeElement codeElement )
        {
            switch ( codeElement.Kind )
            {
                case vsCMElement.vsCMElementParameter:
                    return GetTypeSafe( (CodeParameter)codeElement );

                case vsCMElement.vsCMElementVariable:
                    return GetTypeSafe( (CodeVariable)codeElement );

                case vsCMElement.vsCMElementProperty:
                    return GetTypeSafe( (CodeProperty)codeElement );

                case vsCMElement.vsCMElementEvent:
                    return GetTypeSafe( (CodeEvent)codeElement );

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Non-generic form that keeps each item as a plain CodeElement.
        /// </summary>
        public static IList<CodeElement> GetSafeEnumerable( this CodeElements codeElements )
        {
            var codeList = GetSafeEnumerable<CodeElement>( codeElements );
            return codeList;
        }
        

        /// <summary>
        /// Returns a detached List copy, so the caller iterates plain objects rather than the COM
        /// enumerator.
        /// </summary>
        public static IList<T> GetSafeEnumerable<T>( this CodeElements codeElements )
        {
            try
            {
                // The capacity comes from GetSafeCount. If that call throws, the catch below
                // replaces its TransientCodeModelException with a new one that has no inner
                // exception.
                var codeList = new List<T>( codeElements.GetSafeCount() );
                var enumerator = codeElements.GetEnumerator();

                // A null enumerator yields an empty list instead of an error.
                if ( enumerator != null )
                {
                    while ( enumerator.MoveNext() )
                    {
                        // The cast to T also runs inside the try. An element that is not a T
                        // therefore surfaces as TransientCodeModelException, not
                        // InvalidCastException.
                        codeList.Add( (T)enumerator.Current );
                    }
                }

                return codeList;
            }
            catch
            {
                // For some reason the code model is faulty. This can happen under heavy
                // load but also under apparently normal conditions with a C++ data
                // structure that VS cannot manage.
                throw new TransientCodeModelException();
            }
        }


        /// <summary>
        /// Catches every exception type, traces its full text and its stack trace, and rethrows it
        /// as TransientCodeModelException with the original exception as inner. Callers only need
        /// to handle that one exception type.
        /// </summary>
        private static T WrapByTransientCodeModelExceptionHandler<T>( Func<T> wrappedFunc )
        {
            try
            {
                return wrappedFunc.Invoke();
            }
            catch ( Exception ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                TraceUtility.TraceInformation( ex.StackTrace );
                throw new TransientCodeModelException( ex.Message, ex );
            }
        }

        public static vsCMParameterKind GetParameterKindSafe( this CodeParameter2 codeParameter )
        {
            var result = WrapByTransientCodeModelExceptionHandler( () => codeParameter.ParameterKind );
            return result;
        }

        public static vsCMFunction GetFunctionKindSafe( this CodeFunction2 codeElement )
        {
            var result = WrapByTransientCodeModelExceptionHandler( () => codeElement.FunctionKind );
            return result;
        }

        /// <summary>
        /// Unlike GetStartTextPointStepOver, this throws on failure instead of returning null.
        /// </summary>
        public static TextPoint GetStartPointSafe( this CodeElement codeElement )
        {
            var point = WrapByTransientCodeModelExceptionHandler( () => codeElement.StartPoint );
            return point;
        }

        public static vsCMElement GetKindSafe( this CodeElement codeElement )
        {
            var kind = WrapByTransientCodeModelExceptionHandler( () => codeElement.Kind );
            return kind;
        }

        public static TextPoint GetEndPointSafe( this CodeElement codeElement )
        {
            var point = WrapByTransientCodeModelExceptionHandler( () => codeElement.EndPoint );
            return point;
        }

        public static CodeTypeRef GetTypeSafe( this CodeParameter parameter )
        {
            var type = WrapByTransientCodeModelExceptionHandler( () => parameter.Type );
            return type;
        }

        /// <summary>
        /// Only COMException is rewrapped here. Other exception types pass through unchanged and
        /// are not traced, unlike calls that go through WrapByTransientCodeModelExceptionHandler.
        /// </summary>
        public static CodeTypeRef GetTypeSafe( this CodeFunction function )
        {
            try
            {
                return function.Type;
            }
            catch ( COMException ex )
            {
                throw new TransientCodeModelException( ex.Message, ex );
            }
        }

        public static CodeTypeRef GetTypeSafe( this CodeVariable variable )
        {
            try
            {
                return variable.Type;
            }
            catch ( COMException ex )
            {
                throw new TransientCodeModelException( ex.Message, ex );
            }
        }

        public static CodeTypeRef GetTypeSafe( this CodeProperty property )
        {
            try
            {
                return property.Type;
            }
            catch ( COMException ex )
            {
                throw new TransientCodeModelException( ex.Message, ex );
            }
        }

        public static CodeTypeRef GetTypeSafe( this CodeEvent @event )
        {
            try
            {
                return @event.Type;
            }
            catch ( COMException ex )
            {
                throw new TransientCodeModelException( ex.Message, ex );
            }
        }

        /// <summary>
        /// Type kinds share one cast to CodeType. Each member kind uses its own interface, because
        /// the Attributes property is declared on each interface separately.
        /// </summary>
        public static CodeElements GetAttributes( this CodeElement codeElement )
        {
            switch ( codeElement.Kind )
            {
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementDelegate:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementStruct:
                    return ( (CodeType)codeElement ).Attributes;

                case vsCMElement.vsCMElementFunction:
                    return ( (CodeFunction)codeElement ).Attributes;

                case vsCMElement.vsCMElementProperty:
                    return ( (CodeProperty)codeElement ).Attributes;

                case vsCMElement.vsCMElementEvent:
                    return ( (CodeEvent)codeElement ).Attributes;

                case vsCMElement.vsCMElementVariable:
                    return ( (CodeVariable)codeElement ).Attributes;

                case vsCMElement.vsCMElementParameter:
                    return ( (CodeParameter)codeElement ).Attributes;

                default:
                    // Any other kind (for example a namespace) throws, with the kind included in
                    // the message.
                    throw new ArgumentOutOfRangeException( "codeElement", "Invalid CodeElement Kind: " + codeElement.Kind );
            }
        }

        /// <summary>
        /// Walks up from a member to the type that contains it. Types return themselves, and kinds
        /// not listed return null.
        /// </summary>
        public static CodeType GetDeclaringType( this CodeElement codeElement )
        {
            switch ( codeElement.Kind )
            {
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementDelegate:
                    return (CodeType)codeElement;

                case vsCMElement.vsCMElementFunction:
                    var function = (CodeFunction)codeElement;

                    // A function's parent decides the route. For a property or event accessor, the
                    // owning type is one level higher, the parent of that property or event.
                    switch ( ( (CodeElement) function.Parent ).Kind )
                    {
                        case vsCMElement.vsCMElementProperty:
                            // Properties are resolved through CodeProperty2.Parent2, both here and
                            // in the property case below.
                            return (CodeType)( (CodeProperty2)function.Parent ).Parent2;

                        case vsCMElement.vsCMElementEvent:
                            return (CodeType)( (CodeEvent)function.Parent ).Parent;

                        default:
                            return (CodeType)( (CodeFunction)codeElement ).Parent;
                    }

                case vsCMElement.vsCMElementProperty:
                    return (CodeType)( (CodeProperty2)codeElement ).Parent2;

                case vsCMElement.vsCMElementEvent:
                    return (CodeType)( (CodeEvent)codeElement ).Parent;

                case vsCMElement.vsCMElementVariable:
                    return (CodeType)( (CodeVariable)codeElement ).Parent;

                case vsCMElement.vsCMElementParameter:
                    // Recurses on the parameter's parent. For a method parameter, this goes
                    // through the function case above and returns the method's type.
                    return GetDeclaringType( ( (CodeParameter)codeElement ).Parent );

                default:
                    return null;
            }
        }

        public static bool IsOut( this CodeParameter parameter )
        {
            // Decided from source text: true when the parameter's text, from its start point to
            // its end point, begins with "out".
            return parameter.StartPoint.CreateEditPoint().GetText( parameter.EndPoint ).StartsWith( "out" );
        }

        public static bool IsRef( this CodeParameter parameter )
        {
            // Same text test as IsOut, checking for a leading "ref".
            return parameter.StartPoint.CreateEditPoint().GetText( parameter.EndPoint ).StartsWith( "ref" );
        }

        /// <summary>
        /// Despite the name, the result is a List, built by copying the list that GetSafeEnumerable
        /// already returns. Failures surface as TransientCodeModelException from GetSafeCount or
        /// GetSafeEnumerable.
        /// </summary>
        public static IList<CodeElement> ToArray( this CodeElements collection )
        {
            var newCollection = new List<CodeElement>( collection.GetSafeCount() );

            foreach ( CodeElement element in collection.GetSafeEnumerable() )
            {
                newCollection.Add( element );
            }

            return newCollection;
        }
    }
}
