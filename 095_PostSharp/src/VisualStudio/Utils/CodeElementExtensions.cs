/*
 * Extension methods over the Visual Studio automation code model (EnvDTE) that read code elements
 * and turn read failures into TransientCodeModelException. Most simple property reads pass through
 * one generic wrapper that traces the exception and rethrows it. The Type getters convert only
 * COMException. Other helpers either dispatch on an element's Kind to reach its attributes, type
 * or declaring type, or inspect raw source text to detect automatic properties and out/ref
 * parameters. Project and file code model lookups both go through one project-item resolver. All
 * methods are static and keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Utils
{
    internal static class CodeElementExtensions
    {
        /// <summary>
        /// A property counts as automatic when either accessor's source text contains no brace. A
        /// property with neither getter nor setter yields false.
        /// </summary>
        public static bool IsAutomaticProperty(this CodeProperty2 property)
        {
            return IsAutomaticAccessor(property.Getter) || IsAutomaticAccessor(property.Setter);
        }

        /// <summary>
        /// Reads the accessor's raw text from its start offset for (end minus start) characters.
        /// For example, "get;" contains no "{" and returns true, while "get { return x; }" returns
        /// false. A null accessor returns false, so a missing getter or setter never decides the
        /// result on its own.
        /// </summary>
        private static bool IsAutomaticAccessor(CodeFunction function)
        {
            if (function == null)
                return false;
            return !function.StartPoint.CreateEditPoint()
                .GetText(function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset)
                .Contains("{");
        }

        /// <summary>
        /// Reading Count on a code model collection can throw. Any exception is traced and rethrown
        /// as TransientCodeModelException through the shared wrapper.
        /// </summary>
        public static int GetSafeCount(this CodeElements codeElements)
        {
            return WrapByTransientCodeModelExceptionHandler( () => codeElements.Count );

        }

        /// <summary>
        /// Returns null for any element whose InfoLocation is not the project itself. For a class
        /// split into more than one part, the first part's project item is used; the code model's
        /// collections index from 1, so Item(1) is that first part.
        /// </summary>
        private static ProjectItem GetAnyProjectItem(CodeElement codeElement)
        {
            if (codeElement.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject)
            {
                return null;
            }

            var codeClass = codeElement as CodeClass2;
            if (codeClass != null && codeClass.Parts != null && (codeClass.Parts.GetSafeCount() > 1))
            {
                return codeClass.Parts.Item(1).ProjectItem;
            }

            return codeElement.ProjectItem;
        }

        /// <summary>
        /// DebuggerStepThrough keeps the debugger from stepping into this method. Any exception
        /// from GetStartPoint is swallowed and null is returned, so callers must handle null. The
        /// trace call has its own empty catch, because reading Name or Kind on the failing element
        /// may throw as well.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public static TextPoint GetStartTextPointStepOver(this CodeElement codeElement, vsCMPart part)
        {
            try
            {
                return codeElement.GetStartPoint(part);
            }
            catch (Exception)
            {
                try
                {
                    TraceUtility.TraceError("GetStartTextPointStepOver: cannot get the start point of {0} ({1}).",
                                            codeElement.Name, codeElement.Kind);
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Null when the element has no resolvable project item, for instance when it lies outside
        /// the project.
        /// </summary>
        public static Project GetProject(this CodeElement codeElement)
        {
            var projectItem = GetAnyProjectItem(codeElement);

            if (projectItem != null) return projectItem.ContainingProject;

            return null;
        }

        /// <summary>
        /// Follows the same resolution as GetProject, so a partial class yields its first part's
        /// file code model.
        /// </summary>
        public static FileCodeModel GetFileCodeModel(this CodeElement codeElement)
        {
            var projectItem = GetAnyProjectItem(codeElement);

            if (projectItem != null) return projectItem.FileCodeModel;

            return null;
        }

        /// <summary>
        /// Arrays, string and object are reference types. The listed primitives, void, pointer,
        /// variant and Other are not. Any TypeKind outside both lists is traced as a warning and
        /// treated as false rather than throwing.
        /// </summary>
        public static bool IsReferenceType(this CodeTypeRef type)
        {
            switch (type.TypeKind)
            {
                case vsCMTypeRef.vsCMTypeRefArray:
                case vsCMTypeRef.vsCMTypeRefString:
                case vsCMTypeRef.vsCMTypeRefObject:
                    return true;

	            case vsCMTypeRef.vsCMTypeRefOther:
	            case vsCMTypeRef.vsCMTypeRefVoid:
	            case vsCMTypeRef.vsCMTypeRefPointer:
	            case vsCMTypeRef.vsCMTypeRefBool:
	            case vsCMTypeRef.vsCMTypeRefShort:
	            case vsCMTypeRef.vsCMTypeRefLong:
	            case vsCMTypeRef.vsCMTypeRefChar:
	            case vsCMTypeRef.vsCMTypeRefInt:
	            case vsCMTypeRef.vsCMTypeRefByte:
	            case vsCMTypeRef.vsCMTypeRefFloat:
	            case vsCMTypeRef.vsCMTypeRefDouble:
	            case vsCMTypeRef.vsCMTypeRefDecimal:
	            case vsCMTypeRef.vsCMTypeRefVariant:
	                return false;

	            // For a named code type, only class, delegate and interface count as reference
	            // types, so structs and enums yield false.
	            case vsCMTypeRef.vsCMTypeRefCodeType:
                {
                    var kind = type.CodeType.Kind;
                    if ((kind == vsCMElement.vsCMElementClass) || (kind == vsCMElement.vsCMElementDelegate) ||
                        (kind == vsCMElement.vsCMElementInterface))
                        return true;
                    return false;
                }
	            default:
		            TraceUtility.TraceWarning( $"CodeTypeRefExtensions.IsReferenceType: Unexpected value for TypeKind: {type.TypeKind}" );

		            return false;
            }
        }

        /// <summary>
        /// Only parameters, variables, properties and events are handled here; any other kind
        /// throws ArgumentOutOfRangeException. Each branch casts the element to its specific
        /// interface and reads Type through the matching GetTypeSafe overload.
        /// </summary>
        public static CodeTypeRef GetElementType(this CodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementParameter:
                    return ((CodeParameter)codeElement).GetTypeSafe();
                case vsCMElement.vsCMElementVariable:
                    return ((CodeVariable)codeElement).GetTypeSafe();
                case vsCMElement.vsCMElementProperty:
                    return ((CodeProperty)codeElement).GetTypeSafe();
                case vsCMElement.vsCMElementEvent:
                   return ((CodeEvent)codeElement).GetTypeSafe();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        public static IList<CodeElement> GetSafeEnumerable(this CodeElements codeElements)
        {
            return GetSafeEnumerable<CodeElement>(codeElements);
        }

        /// <summary>
        /// Copies the collection into a list pre-sized from GetSafeCount. A null enumerator yields
        /// an empty list. Any failure, including the count read or a cast of an element to T, is
        /// replaced by a parameterless TransientCodeModelException.
        /// </summary>
        public static IList<T> GetSafeEnumerable<T>(this CodeElements codeElements)
        {
            try
            {
                var list = new List<T>(codeElements.GetSafeCount());

                var enumerator = codeElements.GetEnumerator();
                if (enumerator != null)
                {
                    while (enumerator.MoveNext())
                    {
                        list.Add((T) enumerator.Current);
                    }
                }

                return list;
            }
            catch
            {
                throw new TransientCodeModelException();
            }
        }

        /// <summary>
        /// Shared wrapper for single property reads. It catches every Exception type, traces the
        /// message and stack trace, and rethrows a TransientCodeModelException that carries the
        /// original as its inner exception.
        /// </summary>
        private static T WrapByTransientCodeModelExceptionHandler<T>(Func<T> wrappedFunc)
        {
            try
            {
                return wrappedFunc.Invoke();                
            }
            catch (Exception ex)
            {
                TraceUtility.TraceError(ex.ToString());
                TraceUtility.TraceInformation(ex.StackTrace);

                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static vsCMParameterKind GetParameterKindSafe(this CodeParameter2 codeParameter)
        {
            return WrapByTransientCodeModelExceptionHandler(() => codeParameter.ParameterKind);
        }

        public static vsCMFunction GetFunctionKindSafe(this CodeFunction2 codeElement)
        {
            return WrapByTransientCodeModelExceptionHandler(() => codeElement.FunctionKind);
        }

        public static TextPoint GetStartPointSafe(this CodeElement codeElement)
        {
            return WrapByTransientCodeModelExceptionHandler(() => codeElement.StartPoint);
        }
        public static vsCMElement GetKindSafe(this CodeElement codeElement)
        {
            return WrapByTransientCodeModelExceptionHandler(() => codeElement.Kind);
        }

        public static TextPoint GetEndPointSafe(this CodeElement codeElement)
        {
            return WrapByTransientCodeModelExceptionHandler(() => codeElement.EndPoint);
        }
        public static CodeTypeRef GetTypeSafe(this CodeParameter parameter)
        {
            return WrapByTransientCodeModelExceptionHandler(() => parameter.Type);
        }

        /// <summary>
        /// Unlike the wrapper, these Type getters convert only COMException and write no trace; any
        /// other exception propagates unchanged.
        /// </summary>
        public static CodeTypeRef GetTypeSafe(this CodeFunction function)
        {
            try
            {
                return function.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeVariable variable)
        {
            try
            {
                return variable.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeProperty property)
        {
            try
            {
                return property.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        public static CodeTypeRef GetTypeSafe(this CodeEvent @event)
        {
            try
            {
                return @event.Type;
            }
            catch (COMException ex)
            {
                throw new TransientCodeModelException(ex.Message, ex);
            }
        }

        

        /// <summary>
        /// Dispatches on Kind and casts to the interface that exposes Attributes. All five type
        /// kinds share the CodeType cast. Kinds not listed throw ArgumentOutOfRangeException with
        /// the kind in the message.
        /// </summary>
        public static CodeElements GetAttributes(this CodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementDelegate:
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementStruct:
                    return ((CodeType) codeElement).Attributes;

                case vsCMElement.vsCMElementFunction:
                    return ((CodeFunction) codeElement).Attributes;


                case vsCMElement.vsCMElementProperty:
                    return ((CodeProperty) codeElement).Attributes;


                case vsCMElement.vsCMElementEvent:
                    return ((CodeEvent)codeElement).Attributes;

                case vsCMElement.vsCMElementVariable:
                    return ((CodeVariable)codeElement).Attributes;
                case vsCMElement.vsCMElementParameter:
                    return ((CodeParameter)codeElement).Attributes;

                default:
                    throw new ArgumentOutOfRangeException("codeElement", "Invalid CodeElement Kind: " + codeElement.Kind);
            }
        }

        /// <summary>
        /// Resolves the type that declares the element. A type element resolves to itself. Kinds
        /// not handled return null instead of throwing.
        /// </summary>
        public static CodeType GetDeclaringType(this CodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementDelegate:
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementInterface:
                case vsCMElement.vsCMElementStruct:
                    return (CodeType)codeElement;

                case vsCMElement.vsCMElementFunction:
                    CodeFunction codeFunction = (CodeFunction) codeElement;
                    // Accessor functions are parented by their property or event rather than by a
                    // type, so the declaring type is one level further up. For properties this
                    // goes through CodeProperty2.Parent2.
                    if (((CodeElement)codeFunction.Parent).Kind == vsCMElement.vsCMElementProperty)
                    {
                        return (CodeType)((CodeProperty2)codeFunction.Parent).Parent2;
                    }

                    if (((CodeElement)codeFunction.Parent).Kind == vsCMElement.vsCMElementEvent)
                    {
                        return (CodeType)((CodeEvent) codeFunction.Parent).Parent;
                    }

                    return (CodeType)((CodeFunction)codeElement).Parent;
                    
                case vsCMElement.vsCMElementProperty:
                    return (CodeType)((CodeProperty2) codeElement).Parent2;

                case vsCMElement.vsCMElementEvent:
                    return (CodeType)((CodeEvent)codeElement).Parent;

                   
                case vsCMElement.vsCMElementVariable:
                    return (CodeType)((CodeVariable) codeElement).Parent;

                // Recurses on the parameter's parent. For example, a method parameter resolves
                // through the function case to the method's type, and an accessor parameter
                // continues up through the property or event.
                case vsCMElement.vsCMElementParameter:
                    return GetDeclaringType(((CodeParameter)codeElement).Parent);

               
                default:
                    return null;
            }

        }

        /// <summary>
        /// Decided purely from source text: the text between the parameter's start and end points
        /// must begin with "out", as in "out int x".
        /// </summary>
        public static bool IsOut(this CodeParameter parameter)
        {
            return
                parameter.StartPoint.CreateEditPoint().GetText(parameter.EndPoint).StartsWith(
                    "out");
        }

        /// <summary>
        /// Same text check as IsOut, matching a leading "ref" such as "ref string s".
        /// </summary>
        public static bool IsRef(this CodeParameter parameter)
        {
            return
                parameter.StartPoint.CreateEditPoint().GetText(parameter.EndPoint).StartsWith(
                    "ref");
        }
	    
		/// <summary>
		/// Returns a new List rather than an array. It reads the count again to size the list, then
		/// copies the elements from GetSafeEnumerable, so either step can raise
		/// TransientCodeModelException.
		/// </summary>
		public static IList<CodeElement> ToArray(this CodeElements collection)
        {
            var list = new List<CodeElement>(collection.GetSafeCount());
            foreach (CodeElement codeElement in collection.GetSafeEnumerable())
            {
                list.Add(codeElement);
            }
            return list;
        }
    }
}
