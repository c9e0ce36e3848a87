/*
 * Describes an event member of a type, passing Event as its kind and using "E" as the XML
 * documentation ID prefix for events.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    
    internal class EventDeclarationInfo : MemberDeclarationInfo
    {
        public EventDeclarationInfo( string fullName, string eventName, string interfaceName, TypeDeclarationInfo declaringType ) :
            base( DeclarationKind.Event, fullName, eventName, interfaceName, declaringType ) {}

        protected override string GetXmlDocKeyPrefix()
        {
            return "E";
        }
    }
}
