/*
 * Models an event member of a type, tagged with DeclarationKind.Event.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal class EventDeclarationInfo : MemberDeclarationInfo
    {
        public EventDeclarationInfo(string fullName, string eventName, string interfaceName, TypeDeclarationInfo declaringType)
            : base(DeclarationKind.Event, fullName, eventName, interfaceName, declaringType)
        {
        }

        protected override string GetXmlDocKeyPrefix()
        {
            // E is the XML documentation ID prefix for events.
            return "E";
        }
    }
}
