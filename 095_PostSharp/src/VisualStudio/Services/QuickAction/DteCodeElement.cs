using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;
using Property = EnvDTE80.CodeProperty2;


namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    internal class DteCodeElement : ICodeElement
    {
        /// <remarks>
        /// This is not a fully generic code element wrapper.  It suffices for PostSharp Tools' frequent needs.
        /// </remarks>
        [Reference]
        private readonly Lazy<CodeElement> codeElement;

        // need to store the original object because later on we have to determine the difference between 
        // cast-ability to CodeElement2 and to Property2  (can't do this with a CodeElement2)
        [Reference]
        private readonly Lazy<object> abstractCodeElement;

        /// <remarks>
        /// Don't expect may other strategies than lazy initialization to solve the chicken-and-egg
        /// problem of initializing a code element.
        /// </remarks>
        protected DteCodeElement(CodeElement codeElement)
        {
            this.abstractCodeElement = new Lazy<object>(() => codeElement);
            this.codeElement = new Lazy<CodeElement>(() => codeElement);
        }

        /// <remarks>
        /// Don't expect may other strategies than lazy initialization to solve the chicken-and-egg
        /// problem of initializing a code element.
        /// </remarks>
        protected DteCodeElement(Func<object> getCodeElement)
        {
            this.abstractCodeElement = new Lazy<object>(getCodeElement);
            
            // this is tricky: this cast might fail depending on the way the property is accessed. 
            //  If it is accessed from a context our QAF can handle, everything is OK since that
            //  context will have been upcast to a proper CodeProperty2. However, if we are being
            //  accessed by someone looking to us as a raw ICodeElement, this will fail with an
            //  InvalidCastException.
            this.codeElement = new Lazy<CodeElement>(() => (CodeElement)abstractCodeElement.Value);
        }

        public CodeElement CodeElement
        {
            get { return this.codeElement.Value; }
        }

        public string FullName { get { return codeElement.Value.FullName; } }

        public bool IsString
        {
            get
            {
                return
                  this.codeElement.Value.GetElementType().TypeKind == vsCMTypeRef.vsCMTypeRefString;
            }
        }

        public CodeElementKind Kind { get { return ToCodeElementKind(codeElement.Value); } }

        public string Name { get { return codeElement.Value.Name; } }

        public MulticastTargets DeclarationKind { get { return MulticastAttributesComparer.ToMulticastTarget(codeElement.Value); } }


        private CodeElementKind ToCodeElementKind(CodeElement codeElement)
        {
            switch ( codeElement.Kind )
            {
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementInterface:
                    return CodeElementKind.Type;
                case vsCMElement.vsCMElementNamespace:
                    return CodeElementKind.Namespace;
                case vsCMElement.vsCMElementFunction:
                case vsCMElement.vsCMElementProperty:
                case vsCMElement.vsCMElementEvent:
                    return CodeElementKind.Member;
                case vsCMElement.vsCMElementUnion:
                case vsCMElement.vsCMElementImportStmt:
                default:
                    return CodeElementKind.Unknown;
            }
        }


        public IEnumerable<string> GetCustomAttributeTypeNames()
        { 
            return codeElement.Value.GetAttributes().Cast<CodeAttribute>().Select(attribute => attribute.FullName).ToArray();
        }

        // I'm disregarding the confusion between FullName and FullyQualifiedName, which is there
        //  for legacy COM backwards compatibility
        public string DisplayName { get { return codeElement.Value.FullName; } }

        public string DeclaringTypeDisplayName { get { return codeElement.Value.GetDeclaringType().FullName; } }

        public IEnumerable<ICodeElement> GetReferenceTypeFields()
        {
            // the CodeVariable proclivity of acting like a CodeProperty when floating around in the
            //  code model means we have to check for this
            var m_List = new List<ICodeElement>();
            var m_Type = this.codeElement.Value as CodeType;
            if ( m_Type == null )
            {
                return m_List;
            }

            foreach ( CodeElement m_Member in m_Type.Members )
            {
                var m_CodeVariable = m_Member as CodeVariable;
                if ( ( m_CodeVariable != null )
                     && ( ( m_CodeVariable.IsShared ) == false )
                     && ( IsObjectReference( m_CodeVariable.Type ) != false ) )
                {
                    m_List.Add( new DteCodeElement( (CodeElement) m_CodeVariable ) );
                    continue;
                }

                var m_CodeProperty = m_Member as Property;
                if ( ( m_CodeProperty != null )
                     && ( m_CodeProperty.IsShared == false )
                     && ( IsObjectReference( m_CodeProperty.Type ) != false )
                     && ( m_CodeProperty.IsAutomaticProperty() != false ) )
                {
                    m_List.Add( new DteCodeElement( (CodeElement) m_CodeProperty ) );
                }
            }

            return m_List;
        }


        private bool IsObjectReference(CodeTypeRef locationType)
        {
            // deal with String as special case static field
            return
              (locationType.AsFullName != typeof(string).FullName)
              &&
              locationType.IsReferenceType();
        }


        public void AddAttribute(AttributeDescription attribute)
        {
          DteAttributeAdder.AddAttribute(this.abstractCodeElement.Value, attribute);
        }
    }
}
