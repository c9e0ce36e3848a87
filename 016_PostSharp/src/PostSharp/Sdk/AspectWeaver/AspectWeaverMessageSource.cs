/*
 * Supplies the text of the aspect weaver's diagnostic messages through one MessageSource named
 * "PostSharp.AspectWeaver". The source is built with a private dispenser that turns a key such as
 * "LA0016" into a composite format string. Callers elsewhere in the weaver pass that key and an
 * argument array to Instance.Write, and the argument order must match the {n} placeholders of the
 * returned text. The dispenser returns null for a key that does not start with "LA", whose tail is
 * not an integer, or whose number has no case below.
 */
using System;
using PostSharp.Extensibility;
using System.Reflection;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Holds only the static Instance field. Because the class is static, every caller shares the
    /// same MessageSource and the same dispenser.
    /// </summary>
    internal static class AspectWeaverMessageSource
    {
        /// <summary>
        /// Gets the only instanse of this class (it's a singleton).
        /// </summary>
        public static readonly MessageSource Instance = new MessageSource( "PostSharp.AspectWeaver", new MessageDispenser() );

        /// <summary>
        /// Maps message keys to format strings and keeps no state of its own, so one instance can
        /// serve every lookup.
        /// </summary>
        private class MessageDispenser : IMessageDispenser
        {
            /// <summary>
            /// Runs the key through three steps before the switch: a prefix check, removal of
            /// trailing question marks, and integer parsing of the rest. For example, "LA0073?"
            /// becomes "LA0073", then "0073", then 73, which selects the custom attribute message.
            /// </summary>
            public string GetMessage( string key )
            {
                // The prefix test compares letter case, so a lowercase "la0016" returns null
                // rather than message 16.
                if (!key.StartsWith( "LA" )) return null;

                // TrimEnd removes every trailing '?', so "LA0039??" and "LA0039" give the same
                // text. A '?' anywhere else in the key is kept and makes the parse below fail.
                if (key.EndsWith( "?" ))
                    key = key.TrimEnd( new char[] { '?' } );

                int id;

                // Everything after the two-letter prefix must parse as an integer, and leading
                // zeros disappear in the parse: "LA0016" gives 16. A key of just "LA" leaves an
                // empty string, which fails the parse and returns null.
                if (!int.TryParse( key.Substring( 2 ), out id )) return null;

                // The numbers are not contiguous: values with no case here, such as 2, 7 or 10,
                // fall to the default branch and return null, like a malformed key.
                switch ( id )
                {

                    // The single argument is the reason the aspects could not be serialized; it is
                    // appended after the colon.
                    case 1:
                        return "Cannot serialize the aspects: {0}.";

                    // The single argument is the aspect type for which no weaver was found.
                    case 3:
                        return "Cannot find a weaver for the aspect type {0}. Are you sure it implements one of the supported interfaces?";

                    // Takes the interface as {0} and the receiving type as {1}.
                    case 4:
                        return "Cannot compose the interface {0} into the type {1}, because this interface is already implemented in this type.";

                    // Same layout as message 4, plus a third argument in {2}: the ancestor
                    // interface the type already implements.
                    case 5:
                        return "Cannot compose the interface {0} into the type {1} because the ancestor interface {2} is already implemented by this type.";

                    // Takes three arguments in order: the tag, its friendly name, and the type.
                    case 8:
                        return "Inconsistence scope of the instance tag {0} (friendly name '{1}') on type {2}: all requests for the same tag should be have either static either instance scope.";

                    case 9:
                        return "Cannot apply aspects to the type {0} because it is itself an aspect.";

                    // {0} is the aspect and {1} the field name, which is printed inside quotes.
                    case 11:
                        return "Cannot apply the aspect {0} to the field \"{1}\" because this field is visible outside the current module. Make the field private or internal.";

                    // The method is passed as the only argument and shown in parentheses.
                    case 12:
                        return "You cannot apply more than one OnMethodInvocaton aspect on a single method ({0}).";

                    // Takes the aspect class as {0} and its current visibility as {1}.
                    case 13:
                        return "The aspect class {0} has {1} visibility. It should have at least internal visibility.";

                    // Passes its single argument through unchanged, so a caller can report any
                    // prepared text under this key.
                    case 14:
                        return "{0}";

                    // {0} is the aspect and {1} the method; the text suggests call-site weaving as
                    // the alternative.
                    case 15:
                        return "Cannot apply an OnMethodInvocation aspect ({0}) with target-site weaving on the abstract or external method \"{1}\". Consider excluding the aspect from this method or use call-site weaving.";

                    // Written by CompositionAspectWeaver.AspectInstance.Validate when the target
                    // is an interface, with the aspect display name as {0} and the target type
                    // name as {1}.
                    case 16:
                        return "Cannot apply a CompositionAspect ({0}) to an interface ({1}).";

                    case 17:
                        return "Cannot apply an OnFieldAccess aspect ({0}) to a constant field ({1}).";

                    case 18:
                        return "Cannot apply an OnMethodInvocation aspect ({0}) to a constructor ({1}).";

                    case 19:
                        return "Cannot get the instance credentials of type {0} from type {1} because the method InstanceCredentials.GetCredentials has protected visibility with regards to its generic parameter T.";

                    case 20:
                        return "The type {0} has no instance credentials.";

                    case 21:
                        return "The type {0} cannot be used as an argument of the [AspectSerializer] custom attribute for aspect {1}, because it is not derived from class PostSharp.Aspects.Serialization.AspectSerializer.";

                    case 22:
                        return "The type {0} cannot be used as an argument of the [AspectSerializer] custom attribute for aspect {1}, because it has no public parameterless constructor.";

                    // Takes three arguments: the implementation type, the aspect, and the error
                    // text.
                    case 24:
                        return "Cannot create an instance of the type \"{0}\" implementing the aspect \"{1}\": {2}";

                    case 25:
                        return "Missing ExternalAspectConfiguration custom attribute on class {0}.";

                    case 26:
                        return "The implementation type name specified in the ExternalAspectConfiguration on class {0} cannot be empty or null.";

                    // Takes three arguments: the implementation type name, the external aspect,
                    // and the error text, which is placed last after "The error was:".
                    case 29:
                        return "Cannot find the type \"{0}\", implementation of the external aspect \"{1}\". Verify that the implementation assembly is reachable in the search path. The error was: {2}";

                    // Takes five arguments in order: attribute type, element kind, element, the
                    // failing part, and the error text.
                    case 30:
                        return "Cannot serialize the custom attribute of type {0} on {1} {2}: error on {3}: {4}.";

                    case 31:
                        return "Cannot find the type {0} to a property of an event of which the aspect {1} is applied. Property- or event-level aspects can be only applied in the current assembly.";

                    case 32:
                        return "Cannot apply the aspect {0} to a parameter of member {1}.{2}, because this member is not a method, or because the method is not a member of the current assembly.";

                    case 33:
                        return "Error when applying the aspect \"{0}\": Cannot map the {1} \"{2}\".";

                    // The placeholders appear out of order: {1} is the aspect and {0} the kind of
                    // element. Callers therefore still pass the element kind first, for example
                    // {"field", "MyAspect"}.
                    case 34:
                        return "Error when applying the aspect \"{1}\": Cannot add aspects to a {0}.";

                    // Takes the aspect as {0} and the element it was provided to as {1}.
                    case 35:
                        return "The aspect {0} has no serializer, but it has been provided to element {1} by instance and not by construction. Non-serialized aspects should be given by construction.";

                    case 36:
                        return "Missing optimization information on method '{0}'. This information is computed automatically by PostSharp. Make sure that assembly {1} is processed by PostSharp.";

                    // Written by CompositionAspectWeaver when an injected type is not an
                    // interface. {0} appears twice, so one argument names the type in both places.
                    case 37:
                        return "Cannot compose the type \"{0}\" into the type \"{1}\" because \"{0}\" is not an interface.";

                    // Takes three arguments: the interface, the target type, and the inherited
                    // interface composed by the other aspect.
                    case 38:
                        return "Cannot compose the interface \"{0}\" into the type \"{1}\" because another aspect composes the inherited interface \"{2}\" into this type.";

                    case 39:
                        return "For better performance, seal the method \"{0}\".";

                    case 41:
                        return "The type \"{0}\" cannot define a method named \"void InitializeAspects(bool)\".";

                    case 42:
                        return "The method {0} cannot be invoked from static method \"{1}\", because the calling method cannot be static.";

                    case 45:
                        return "Cannot invoke method \"{0}\" from type \"{1}\" because this method is private.";

                    // Takes the plug-in name as {0} and the annotated element as {1}.
                    case 46:
                        return "The plug-in \"{0}\" required by the custom attribute [EnableAwareness] applied on \"{1}\" was not found.";

                    case 47:
                        return "Cannot find a weaver for the handler of type \"{0}\".";

                    case 48:
                        return "Cannot find a selection engine for the selector of type \"{0}\" used on \"{1}\".";

                    case 49:
                        return "Method \"{0}\" should be annotated with a selector custom attribute because it is a master handler.";

                    // Takes the missing master handler name first and the referring handler
                    // second.
                    case 50:
                        return "Cannot find a master handler named \"{0}\" referenced by the handler \"{1}\".";

                    case 56:
                        return "Adding a call-site OnMethodInvocation method \"{0}\" may lead to unintended behavior; call-site aspects applied to virtual methods (including interface methods or interface implementation methods) may not be invoked if the call instructions refers to a base or derived methods, even if the call is finally dispatched to the method to which the aspect has been applied.";

                    // Takes three arguments: the aspect, then the two conflicting handler methods.
                    case 59:
                        return "Conflicting handlers in aspect \"{0}\": there cannot be two handlers of the same kind (methods \"{1}\" and \"{2}\") in a same group. Use the Master property to group handlers differently.";

                    // Takes three arguments: the member, the target type, and the type that
                    // already defines the member. Messages 61 and 70 to 72 use the same layout.
                    case 60:
                        return "Cannot introduce member \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\".";

                    case 61:
                        return "Cannot introduce member \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" and is sealed.";

                    // Uses the same three-argument layout as message 60, but for properties whose
                    // type differs.
                    case 63:
                        return "Cannot introduce property \"{0}\" into type \"{1}\" because a property with same name and parameters, but of different type, has been found in type \"{2}\".";

                    case 64:
                        return "Cannot introduce event \"{0}\" into type \"{1}\" because an event with same name, but of different type, is defined in type \"{2}\".";

                    case 65:
                        return "Cannot find an evaluation engine for the dependency of type \"{0}\" used on \"{1}\".";

                    case 66:
                        return "Cannot find an analyzer for the handler \"{0}\".";

                    // {0} is inserted before "-level", so callers pass the level as a bare word.
                    case 67:
                        return "Cannot define {0}-level dependencies on \"{1}\".";

                    case 68:
                        return "The aspect {0} cannot introduce the interface {1} because the aspect type does not implement this interface.";

                    // Takes the target type first and the statically scoped aspect second.
                    case 69:
                        return "Cannot introduce an interface to type \"{0}\": the aspect \"{1}\" is statically scoped.";

                    case 70:
                        return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" as a static method.";

                    case 71:
                        return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" with a different virtuality.";

                    case 72:
                        return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" with a different visibility.";

                    // Written by CopyCustomAttributesHelper when an attribute of the same type
                    // already exists. {1} appears twice, so the token type passed as the second
                    // argument fills both places.
                    case 73:
                        return "Cannot introduce custom attribute \"{0}\" to {1} \"{2}\" because this {1} is already annotated by a custom attribute of the same type.";

                    // The generic brackets are written as XML entities, so they appear literally
                    // as "&lt;" and "&gt;" unless the text is later decoded.
                    case 74:
                        return "Field \"{0}\" cannot be annotated by [ImportMember] because its type is invalid. Valid types are: Delegate, Event&lt;T&gt;, Property&lt;TValue&gt;, Property&lt;TValue,TIndex&gt;.";

                    // {2} and {3} sit next to each other with no separator, so together they form
                    // the name shown for the method. Message 80 uses the same layout for
                    // properties.
                    case 75:
                        return "Cannot bind field \"{0}\" to type \"{1}\": cannot find a method \"{2}{3}\" in type \"{1}\" or its ancestors.";

                    case 78:
                        return "Field \"{0}\" cannot be annotated by [ImportMember] because it is static.";

                    case 79:
                        return "Cannot use [ImportMember] in aspect \"{0}\" because the aspect is not instance scoped.";

                    // {1} appears twice, so the type is passed once and named twice; {2}{3} are
                    // joined as in message 75.
                    case 80:
                        return "Cannot bind field \"{0}\" to type \"{1}\": cannot find a property \"{2}{3}\" in type \"{1}\" or its ancestors.";

                    case 81:
                        return "Cannot bind field \"{0}\" to property \"{1}\": the property type is incompatible with the field type.";

                    case 82:
                        return "Cannot bind field \"{0}\" to type \"{1}\": cannot find an event \"{2}\" in type \"{1}\" or its ancestors.";

                    case 83:
                        return "Cannot bind field \"{0}\" to event \"{1}\": the event type is incompatible with the field type.";

                    case 84:
                        return "Aspect extension \"{0}\" is not valid on \"{1}\": this custom attribute is valid only on methods.";

                    case 85:
                        return "Aspect extension \"{0}\" is not valid on method \"{1}\": invalid method parameters.";

                    // The arguments fill the sentence out of order: {2} comes first in the text,
                    // so the master extension must be passed as the third argument.
                    case 86:
                        return "Master aspect extension \"{2}\" not found for the custom attribute \"{0}\" on \"{1}\".";

                    case 87:
                        return "Aspect extension \"{0}\" is not valid on \"{1}\" because this member is not public.";

                    // Takes three arguments: the extension, an element kind, and the element
                    // itself.
                    case 88:
                        return "Cannot use the aspect extension \"{0}\" on {1} {2} because it is out of the context of a type.";

                    case 99:
                        return "Cannot apply the aspect \"{0}\" to \"{1}\": this aspect must be applied to a(n) {3}.";

                    // Takes the transformation as {0} and the method as {1}.
                    case 100:
                        return "Cannot apply transformation \"{0}\" to method \"{1}\": the method has no body at this point.";

                    case 101:
                        return "Error with custom attribute MethodPointcut applied on method \"{0}\": no method named \"{1}\" with suitable signature found in type \"{2}\".";

                    case 102:
                        return "Error with custom attribute MethodPointcut applied on method \"{0}\": more than one method named \"{1}\" with suitable signature found in type \"{2}\".";

                    // Messages 103 to 110 all start with the pointcut's "{0}.{1}" and the element
                    // {2}, so callers pass those three arguments first and the message-specific
                    // ones after.
                    case 103:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the property or event \"{3}.{4}\". Property- or event-level aspects can be only applied in the current assembly.";

                    case 104:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the parameter \"{3}.{4}\", because the parameter parent is not a method, or because the method is not a member of the current assembly.";

                    case 105:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the {3} \"{4}\".";

                    case 106:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot add aspects to a {3}.";

                    case 107:
                        return "Cannot apply an instance advice of the instance-scoped aspect \"{0}\" to the static member \"{1}\" (make the advice static).";

                    case 108:
                        return "For better runtime performance, avoid making a virtual code from the advice \"{0}\" to the method \"{1}\". Seal the method, or avoid having a parameter of type \"{2}\".";

                    case 109:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot apply an advice to the generic type instance or generic method instance \"{3}\".";

                    // This is the widest message: it needs six arguments, {0} through {5}.
                    case 110:
                        return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot select element the {3} \"{4}\" because it does not belong to type \"{5}\".";

                    // Has no placeholders, so no argument appears in the text.
                    case 111:
                        return "Cannot serialize a FieldInfo into an aspect, because a field can be transformed into a property by the weaver. Use a LocationInfo instead.";

                    case 112:
                        return "Cannot apply the aspect \"{0}\" to \"{1}\": instance-scoped aspects cannot be applied to value types or members of value types.";

                    case 113:
                        return "Cannot apply the aspect \"{0}\" to instance constructor of type \"{1}\": applying MethodInterceptionAspect to an instance constructor is not supported in this release. Restrict the application to methods.";

                    // Takes the aspect first and the type owning the static constructor second.
                    case 114:
                        return "Cannot apply the aspect \"{0}\" to static constructor of type \"{1}\": applying MethodInterceptionAspect to a static constructor is not supported.";

                    case 115:
                        return "The custom attribute \"{0}\" defined on assembly level does not define the property TargetType.";

                    case 116:
                        return "Cannot apply the aspect \"{0}\" to field \"{1}\" because it is const.";
                        
                    // Unknown numbers return null, the same result as a key that fails the prefix
                    // or parse checks.
                    default:
                        return null;
                }
            }
        }

    }
}
