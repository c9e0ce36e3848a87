/*
 * Provides the aspect weaver's message texts as numbered templates behind one shared
 * MessageSource. The static Instance field is built once during type initialization, pairing the
 * source name "PostSharp.AspectWeaver" with a private dispenser. The dispenser passes the prefix
 * "LA" to its base and overrides GetMessage, a stateless switch from a code number to a template,
 * so lookups may run in any order and any number of times. Templates use composite-format
 * placeholders such as {0} and {1} that the caller's arguments must fill, and any number without a
 * case yields null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Static holder with no other members, so the shared Instance field is the only way other code
    /// reaches these templates.
    /// </summary>
    internal static class AspectWeaverMessageSource
    {
        /// <summary>
        /// Created once in the static initializer and read-only afterwards, so every caller reports
        /// through the same source object and the same dispenser.
        /// </summary>
        public static readonly PostSharp.Extensibility.MessageSource Instance = new MessageSource( "PostSharp.AspectWeaver", new AspectWeaverMessageDispenser() );

        /// <summary>
        /// Nested and private, so no other type can construct a second dispenser; the only instance
        /// is the one created for the Instance field.
        /// </summary>
        private class AspectWeaverMessageDispenser : PostSharp.Extensibility.MessageDispenser
        {
            /// <summary>
            /// The dispenser keeps no state of its own; its only setup is handing the fixed string
            /// "LA" to the base constructor.
            /// </summary>
            public AspectWeaverMessageDispenser() : base( "LA" )
            {
            }

            /// <summary>
            /// Protected, so only code in MessageDispenser or a class derived from it can call
            /// this. It neither caches nor builds anything: each call returns a constant literal,
            /// or null.
            /// </summary>
            protected override string GetMessage( int number )
            {
                // Case values are not contiguous, so the switch is a lookup table and not a range.
                // For example, 1 and 3 have cases but 2 does not, so a request for 2 reaches the
                // default branch and returns null.
                switch ( number )
                {
                    // The single argument is the serialization failure reason, placed before the
                    // closing period.
                    case 1: return "Cannot serialize the aspects: {0}.";
                    // One argument, the aspect type for which no weaver matched; number 47 is the
                    // advice-level counterpart.
                    case 3: return "Cannot find a weaver for the aspect type {0}. Are you sure it implements one of the supported interfaces?";
                    // Number 4 covers a direct clash with two arguments (interface, then type).
                    // Number 5 adds the already-implemented ancestor interface as a third
                    // argument.
                    case 4: return "Cannot compose the interface {0} into the type {1}, because this interface is already implemented in this type.";
                    case 5: return "Cannot compose the interface {0} into the type {1} because the ancestor interface {2} is already implemented by this type.";
                    // Three arguments in order: tag, friendly name, declaring type. Numbers 6 and
                    // 7 have no case and return null.
                    case 8: return "Inconsistence scope of the instance tag {0} (friendly name '{1}') on type {2}: all requests for the same tag should be have either static either instance scope.";
                    // One argument, the target type. Number 200 covers a similar clash but names
                    // both the aspect and the type.
                    case 9: return "Cannot apply aspects to the type {0} because it is itself an aspect.";
                    // The \" escapes put literal double quotes around the field name in the
                    // finished text; the arguments are the aspect, then the field.
                    case 11: return "Cannot apply the aspect {0} to the field \"{1}\" because this field is visible outside the current module. Make the field private or internal.";
                    case 12: return "You cannot apply more than one OnMethodInvocaton aspect on a single method ({0}).";
                    // The second argument is a visibility word placed mid-sentence. For example,
                    // ("MyAspect", "private") gives "The aspect class MyAspect has private
                    // visibility."
                    case 13: return "The aspect class {0} has {1} visibility. It should have at least internal visibility.";
                    // The whole template is the first placeholder, so the output is the first
                    // argument's text unchanged. This lets a caller send free-form text under this
                    // code number.
                    case 14: return "{0}";
                    // Two arguments: the aspect, then the abstract or external method. The text
                    // points the user to call-site weaving instead.
                    case 15: return "Cannot apply an OnMethodInvocation aspect ({0}) with target-site weaving on the abstract or external method \"{1}\". Consider excluding the aspect from this method or use call-site weaving.";
                    case 16: return "Cannot apply a CompositionAspect ({0}) to an interface ({1}).";
                    case 17: return "Cannot apply an OnFieldAccess aspect ({0}) to a constant field ({1}).";
                    // The constructor-specific interception cases are 113 (instance) and 114
                    // (static), which name the declaring type instead of the constructor.
                    case 18: return "Cannot apply an OnMethodInvocation aspect ({0}) to a constructor ({1}).";
                    // Numbers 19 and 20 both concern instance credentials. Number 19 takes the
                    // target type then the requesting type; number 20 takes only the type.
                    case 19: return "Cannot get the instance credentials of type {0} from type {1} because the method InstanceCredentials.GetCredentials has protected visibility with regards to its generic parameter T.";
                    case 20: return "The type {0} has no instance credentials.";
                    // Numbers 21 and 22 share a leading clause and both take (type, aspect). They
                    // differ only in the reason given: wrong base class, or no public
                    // parameterless constructor.
                    case 21: return "The type {0} cannot be used as an argument of the [AspectSerializer] custom attribute for aspect {1}, because it is not derived from class PostSharp.Aspects.Serialization.AspectSerializer.";
                    case 22: return "The type {0} cannot be used as an argument of the [AspectSerializer] custom attribute for aspect {1}, because it has no public parameterless constructor.";
                    // Three arguments. The third is the creation failure text, appended after the
                    // colon with no closing period.
                    case 24: return "Cannot create an instance of the type \"{0}\" implementing the aspect \"{1}\": {2}";
                    // As in 24, the last argument carries the underlying resolution error; the
                    // first two are the implementation type and the external aspect.
                    case 29: return "Cannot find the type \"{0}\", implementation of the external aspect \"{1}\". Verify that the implementation assembly is reachable in the search path. The error was: {2}";
                    // Five arguments {0} to {4}: attribute type, element kind, element, the
                    // failing part, then the error text.
                    case 30: return "Cannot serialize the custom attribute of type {0} on {1} {2}: error on {3}: {4}.";
                    // Counterpart of 103 outside a MethodPointcut. Number 32 likewise parallels
                    // 104, and 33 and 34 parallel 105 and 106.
                    case 31: return "Cannot find the type {0} to a property of an event of which the aspect {1} is applied. Property- or event-level aspects can be only applied in the current assembly.";
                    case 32: return "Cannot apply the aspect {0} to a parameter of member {1}.{2}, because this member is not a method, or because the method is not a member of the current assembly.";
                    // Three arguments: the aspect, an element kind word, and the element.
                    case 33: return "Error when applying the aspect \"{0}\": Cannot map the {1} \"{2}\".";
                    // Placeholder order differs from argument order. The first argument is the
                    // element kind and the second is the aspect, so ("parameter", "MyAspect")
                    // gives "Error when applying the aspect "MyAspect": Cannot add aspects to a
                    // parameter."
                    case 34: return "Error when applying the aspect \"{1}\": Cannot add aspects to a {0}.";
                    // Two arguments: the aspect and the element that received it by instance.
                    case 35: return "The aspect {0} has no serializer, but it has been provided to element {1} by instance and not by construction. Non-serialized aspects should be given by construction.";
                    // Two arguments: the method, then the assembly that should have been
                    // processed.
                    case 36: return "Missing optimization information on method '{0}'. This information is computed automatically by PostSharp. Make sure that assembly {1} is processed by PostSharp.";
                    // {0} appears twice, so a single first argument fills both spots. For example,
                    // ("A", "B") gives "...compose the type "A" into the type "B" because "A" is
                    // not an interface."
                    case 37: return "Cannot compose the type \"{0}\" into the type \"{1}\" because \"{0}\" is not an interface.";
                    // Three arguments: interface, target type, then the inherited interface
                    // composed by the other aspect.
                    case 38: return "Cannot compose the interface \"{0}\" into the type \"{1}\" because another aspect composes the inherited interface \"{2}\" into this type.";
                    // One argument, the type that declares the method with this reserved
                    // signature.
                    case 41: return "The type \"{0}\" cannot define a method named \"void InitializeAspects(bool)\".";
                    // Numbers 42 and 45 describe calls that cannot be made; both take the invoked
                    // method first and the caller or type second.
                    case 42: return "The method {0} cannot be invoked from static method \"{1}\", because the calling method cannot be static.";
                    case 45: return "Cannot invoke method \"{0}\" from type \"{1}\" because this method is private.";
                    // Two arguments: the plug-in name and the element carrying [EnableAwareness].
                    case 46: return "The plug-in \"{0}\" required by the custom attribute [EnableAwareness] applied on \"{1}\" was not found.";
                    // Numbers 47, 48, 65 and 66 all report a lookup that found no engine or
                    // analyzer for a given kind of object.
                    case 47: return "Cannot find a weaver for the advice of type \"{0}\".";
                    // Two arguments: the selector type and the element it was used on.
                    case 48: return "Cannot find a selection engine for the selector of type \"{0}\" used on \"{1}\".";
                    // One argument, the master handler method that lacks a selector attribute.
                    case 49: return "Method \"{0}\" should be annotated with a selector custom attribute because it is a master handler.";
                    // Unlike the "Cannot" texts, this one says the result "may lead to unintended
                    // behavior"; its one argument is the method name.
                    case 56: return "Adding a call-site OnMethodInvocation method \"{0}\" may lead to unintended behavior; call-site aspects applied to virtual methods (including interface methods or interface implementation methods) may not be invoked if the call instructions refers to a base or derived methods, even if the call is finally dispatched to the method to which the aspect has been applied.";
                    // Three arguments: the aspect and the two clashing handler methods.
                    case 59: return "Conflicting handlers in aspect \"{0}\": there cannot be two handlers of the same kind (methods \"{1}\" and \"{2}\") in a same group. Use the Master property to group handlers differently.";
                    // Numbers 60, 61, 70, 71, 72 and 192 share one shape, (member, target type,
                    // declaring type). Only the trailing reason changes: sealed, static,
                    // virtuality, visibility, or in/ref modifiers.
                    case 60: return "Cannot introduce member \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\".";
                    case 61: return "Cannot introduce member \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" and is sealed.";
                    // Number 62 has no case. Numbers 63 and 64 keep the three-argument
                    // introduction shape but blame a type mismatch on a property or an event.
                    case 63: return "Cannot introduce property \"{0}\" into type \"{1}\" because a property with same name and parameters, but of different type, has been found in type \"{2}\".";
                    case 64: return "Cannot introduce event \"{0}\" into type \"{1}\" because an event with same name, but of different type, is defined in type \"{2}\".";
                    // Two arguments: the dependency type and the element where it was declared.
                    case 65: return "Cannot find an evaluation engine for the dependency of type \"{0}\" used on \"{1}\".";
                    case 66: return "Cannot find an analyzer for the handler \"{0}\".";
                    // The first argument is a level word joined to "-level". For example, ("type",
                    // "X") gives "Cannot define type-level dependencies on "X"."
                    case 67: return "Cannot define {0}-level dependencies on \"{1}\".";
                    // Two arguments: the aspect, then the interface the aspect type itself would
                    // need to implement.
                    case 68: return "The aspect {0} cannot introduce the interface {1} because the aspect type does not implement this interface.";
                    // Two arguments: the target type first, then the statically scoped aspect.
                    case 69: return "Cannot introduce an interface to type \"{0}\": the aspect \"{1}\" is statically scoped.";
                    case 70: return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" as a static method.";
                    case 71: return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" with a different virtuality.";
                    case 72: return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" with a different visibility.";
                    // {1} appears twice, so the element-kind word is repeated from a single
                    // argument; three arguments in all.
                    case 73: return "Cannot introduce custom attribute \"{0}\" to {1} \"{2}\" because this {1} is already annotated by a custom attribute of the same type.";
                    // Numbers 73 to 83 concern fields marked [ImportMember]; 74 takes only the
                    // field.
                    case 74: return "Type of field \"{0}\" is invalid. Valid types for fields annotated with [ImportMember] are: Delegate, Event<T>, Property<TValue>, Property<TValue,TIndex>.";
                    // {1} appears twice. The four arguments are field, type, wanted method name,
                    // and signature.
                    case 75: return "Cannot bind field \"{0}\" to type \"{1}\": cannot find a method named \"{2}\" with signature \"{3}\" in type \"{1}\" or its ancestors.";
                    // Numbers 78 and 79 reject the import because of scope: 78 names the static
                    // field, 79 the aspect that is not instance scoped.
                    case 78: return "Field \"{0}\" cannot be annotated by [ImportMember] because it is static.";
                    case 79: return "Cannot use [ImportMember] in aspect \"{0}\" because the aspect is not instance scoped.";
                    // Same four-argument shape as 75, searching properties or fields instead of
                    // methods.
                    case 80: return "Cannot bind field \"{0}\" to type \"{1}\": cannot find a property or field named \"{2}\" with signature \"{3}\" in type \"{1}\" or its ancestors.";
                    // Numbers 81 and 83 report a type mismatch after a member was found; 82
                    // reports that no event was found at all.
                    case 81: return "Cannot bind field \"{0}\" to property \"{1}\": the property type is incompatible with the field type.";
                    case 82: return "Cannot bind field \"{0}\" to type \"{1}\": cannot find any event named \"{2}\" in type \"{1}\" or its ancestors.";
                    case 83: return "Cannot bind field \"{0}\" to event \"{1}\": the event type is incompatible with the field type.";
                    // Numbers 84 to 88 reject an advice; the first argument is the advice, and the
                    // last one or two describe the target.
                    case 84: return "Advice \"{0}\" is not valid on \"{1}\": this custom attribute is valid only on methods.";
                    case 85: return "Advice \"{0}\" is not valid on method \"{1}\": invalid method parameters.";
                    // Three arguments, with the master advice name in {2} placed first in the
                    // sentence, before the attribute and the target.
                    case 86: return "Master advice \"{2}\" not found for the custom attribute \"{0}\" on \"{1}\".";
                    case 87: return "Advice \"{0}\" is not valid on \"{1}\" because this member is not public.";
                    // Three arguments: the advice, an element kind word, and the element.
                    case 88: return "Cannot use the Advice \"{0}\" on {1} {2} because it is out of the context of a type.";
                    // Four arguments, the last being the IntroduceMember.OverrideAction value
                    // written into the text.
                    case 89: return "Cannot introduce an indexer with name \"{0}\" to \"{1}\" because DefaultMemberAttribute is already present with a different member name (\"{2}\") and IntroduceMember.OverrideAction is was set to \"{3}\".";
                    case 99: return "Cannot apply the aspect \"{0}\" to \"{1}\": this aspect must be applied to {3}.";
                    // Two arguments: the transformation and the method whose body is not
                    // available.
                    case 100: return "Cannot apply transformation \"{0}\" to method \"{1}\": the method has no body at this point.";
                    // Numbers 101 to 106, 109 and 110 report MethodPointcut problems. In 101 and
                    // 102 the arguments are the annotated method, the named method, and the
                    // searched type.
                    case 101: return "Error with custom attribute MethodPointcut applied on method \"{0}\": no method named \"{1}\" with suitable signature found in type \"{2}\".";
                    case 102: return "Error with custom attribute MethodPointcut applied on method \"{0}\": more than one method named \"{1}\" with suitable signature found in type \"{2}\".";
                    // From 103 on, the first three arguments always form "type.method on target".
                    // Five arguments here, with {3}.{4} naming the missing property or event.
                    case 103: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the property or event \"{3}.{4}\". Property- or event-level aspects can be only applied in the current assembly.";
                    case 104: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the parameter \"{3}.{4}\", because the parameter parent is not a method, or because the method is not a member of the current assembly.";
                    // Five arguments: pointcut type, pointcut method, target, element kind,
                    // element name.
                    case 105: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot find the {3} \"{4}\".";
                    // Four arguments; {3} is the kind word that completes "a {3}".
                    case 106: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot add aspects to a {3}.";
                    // Two arguments: the aspect and the static member.
                    case 107: return "Cannot apply an instance advice of the instance-scoped aspect \"{0}\" to the static member \"{1}\" (make the advice static).";
                    // Three arguments: advice, method, and the parameter type the text suggests
                    // avoiding.
                    case 108: return "For better runtime performance, avoid making a virtual code from the advice \"{0}\" to the method \"{1}\". Seal the method, or avoid having a parameter of type \"{2}\".";
                    // Four arguments, with {3} naming the generic instance.
                    case 109: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot apply an advice to the generic type instance or generic method instance \"{3}\".";
                    // Six arguments, {0} to {5}, the most in this table; {5} is the type that the
                    // selected element does not belong to.
                    case 110: return "Error while evaluating the MethodPointcut \"{0}.{1}\" on \"{2}\": cannot select element the {3} \"{4}\" because it does not belong to type \"{5}\".";
                    // No placeholders, so this text is used exactly as written.
                    case 111: return "Cannot serialize a FieldInfo into an aspect, because a field can be transformed into a property by the weaver. Use a LocationInfo instead.";
                    // Two arguments: the aspect and the value-type target.
                    case 112: return "Cannot apply the aspect \"{0}\" to \"{1}\": instance-scoped aspects cannot be applied to value types or members of value types.";
                    // Numbers 113 and 114 both take (aspect, declaring type) and differ only in
                    // instance versus static constructor.
                    case 113: return "Cannot apply the aspect \"{0}\" to instance constructor of type \"{1}\": applying MethodInterceptionAspect to an instance constructor is not supported in this release. Restrict the application to methods.";
                    case 114: return "Cannot apply the aspect \"{0}\" to static constructor of type \"{1}\": applying MethodInterceptionAspect to a static constructor is not supported.";
                    // One argument, the assembly-level attribute.
                    case 115: return "The custom attribute \"{0}\" defined on assembly level does not define the property TargetType.";
                    // Two arguments: the aspect and the const field.
                    case 116: return "Cannot apply the aspect \"{0}\" to field \"{1}\" because it is const.";
                    // Two arguments: the aspect provider and the element it was applied on.
                    case 117: return "Cannot parse the ObjectConstruction provided by the aspect provider \"{0}\" applied on \"{1}\".";
                    case 118: return "Aspect type \"{0}\" must be annotated with [PSerializable].";
                    case 119: return "Aspect type \"{0}\" must be annotated with [PSerializable].";
                    // In 120 and 124 the first argument is the target and the second is the
                    // aspect, the reverse of their order in the sentence.
                    case 120: return "Aspect {1} cannot be applied to {0}: aspects implementing ILocationValidationAspect interface can be applied only to parameters, properties and fields.";
                    case 121: return "Location {0} is of type {1} which can not be matched to any ValidateValue method of aspect {2}.";
                    // Numbers 122 and 125 use the same reversed order as 120 and 124, with an
                    // advice as the second argument.
                    case 122: return "Advice {1} cannot be applied to {0}: it can be applied only to parameters, properties and fields.";
                    // Three arguments: location, its type, and the method whose first parameter
                    // did not match.
                    case 123: return "Location {0} is of type {1} which can not be matched to the first argument of method {2}";
                    case 124: return "Aspect {1} cannot be applied to {0}: it cannot be applied to generic parameter types.";
                    case 125: return "Advice {1} cannot be applied to {0}: it cannot be applied to generic parameter types.";
                    // Numbers 126 to 129 pair up. The aspect forms take (aspect, target); the
                    // LocationValidationAdvice forms take only the target.
                    case 126: return "Aspect \"{0}\" cannot be applied to method \"{1}\" because it is abstract.";
                    case 127: return "Aspect \"{0}\" cannot be applied to field \"{1}\" because it is constant.";
                    case 128: return "LocationValidationAdvice cannot be applied to method \"{0}\" because it is abstract.";
                    case 129: return "LocationValidationAdvice cannot be applied to field \"{0}\" because it is constant.";
                    // Two arguments: the aspect and the interface method.
                    case 130: return "Aspect \"{0}\" cannot be applied to method \"{1}\" because it is an interface method without a default implementation.";
                    // One argument, the serialization error text, appended after the colon.
                    case 131: return "Error during aspect serialization: {0}";
                    // Three arguments: the shared member name, then the two targets.
                    case 132: return "Cannot apply multiple advices to members of the same name: {0} on {1} and {2}";
                    // One argument; the single quotes around <Module> are literal text.
                    case 133: return "The aspect {0} cannot be applied to the '<Module>' special type.";
                    // Number 134 has no case. This template takes the advice, the method, and the
                    // list of properties it may not define.
                    case 135: return "Advice \"{0}\" applied on method \"{1}\" cannot define the following properties because it is not the master advice: {2}.";
                    // Two arguments: the aspect and the read-only property. Number 158 is the
                    // LocationValidationAdvice form.
                    case 136: return "Aspect \"{0}\" cannot be applied to property \"{1}\" because it is read-only.";
                    // Four arguments; {3}, the advice kind, sits early in the sentence even though
                    // it is the last argument.
                    case 137: return "Error in dynamic advice {3} provided by the IAdviceProvider implementation of aspect \"{0}\" applied to \"{1}\": \"{2}\" is not declared in the aspect type.";
                    // Three arguments: aspect, target, and the imported location.
                    case 138: return "Error in ImportMemberAdviceInstance provided by the IAdviceProvider implementation of aspect \"{0}\" applied to \"{1}\": imported location \"{2}\" is not declared in the target type of the aspect.";
                    // Two arguments: the field being imported and the aspect field of type
                    // Property.
                    case 139: return "Cannot import the field \"{0}\" into the aspect field \"{1}\". Only properties can be imported into a field of type Property.";
                    // One argument, the field bound to the ImportLocationAdviceInstance.
                    case 140: return "Type of field \"{0}\" is invalid. Valid types for fields bound to an ImportLocationAdviceInstance: Property<TValue>, Property<TValue,TIndex>, ILocationBinding or a class implementing ICollection<ILocationBinding>.";
                    // Two arguments: the field and the collection type that lacks a public default
                    // constructor.
                    case 141: return "LocationImportAdviceInstance cannot import members into field \"{0}\" because type \"{1}\" does not have a public default constructor.";
                    // Numbers 142 and 143 state the exact signature required by the named advice
                    // attributes; each takes only the method.
                    case 142: return "Method \"{0}\" must have zero parameter and no return type because it is annotated by the advice [OnInstanceConstructedAdvice].";
                    case 143: return "Method \"{0}\" must have signature \"void Method(AspectInitializationReason)\" because it is annotated by the advise [InitializeAspectInstanceAdvice] or [OnAspectsInitializedAdvice].";
                    // Two arguments: the advice and the method.
                    case 144: return "Advice \"{0}\" is not valid on method \"{1}\": method return type must be void.";
                    // The third placeholder follows the final period with no space, so any extra
                    // detail must carry its own leading space or be empty.
                    case 145: return "Incorrect ordering of advices on method \"{0}\". Advice \"{1}\" must be positioned after all Interception and non-semantic OnMethodBoundary advices.{2}";
                    // Number 147 has the same shape as 167 but speaks of an advice instead of an
                    // aspect.
                    case 146: return "Cannot add the advice \"{0}\" to \"{1}\": this advice cannot be applied to {2}.";
                    case 147: return "Cannot add the advice \"{0}\" to \"{1}\": applying an advice to {2} is not supported. Use MemberInfo.GetSemanticInfo().IsSelectable to evaluate whether the declaration is a legitimate advice target.";
                    // No placeholders; the text is fixed.
                    case 148: return "Invalid value for AspectRoleDependencyAttribute: the \"role\" parameter value cannot be null or empty.";
                    // One argument, the delegate type.
                    case 149: return "Cannot serialize delegate type {0}, fields of a delegate type inside the aspect class must be marked as [NonSerialized].";
                    // One argument, the non-master advice.
                    case 150: return "The advice {0} has the Description property set, but the description can only be set on the master advice of the advice group.";
                    // {0} appears twice: the parameter kind is named once and repeated. The three
                    // arguments are the kind, the advice, and the allowed advices.
                    case 151: return "Unexpected {0} parameter in advice \"{1}\", the {0} parameter can be used only with these advices: {2}.";
                    // Numbers 152 to 155 concern [Awaiter] and [FlowBehavior] parameters. Numbers
                    // 152 and 155 take only the advice.
                    case 152: return "Incorrect type of the [Awaiter] parameter in \"{0}\". The parameter must be passed by reference and implement ICriticalNotifyCompletion or INotifyCompletion.";
                    // Three arguments: the advice, its awaiter type, and the differing type from
                    // the other advice of the group.
                    case 153: return "The advice \"{0}\" has [Awaiter] parameter of type \"{1}\", which is different from the [Awaiter] parameter type \"{2}\" declared in another advice of the same advice group.";
                    // Two arguments: the advice and the async method.
                    case 154: return "Advice \"{0}\" cannot apply FlowBehavior.Yield to the async method \"{1}\", because this advice doesn't have the [Awaiter] output parameter.";
                    case 155: return "Incorrect type of the [FlowBehavior] parameter in \"{0}\". The parameter must be passed by reference and be of type \"PostSharp.Aspects.FlowBehavior\".";
                    // Number 156 has no case. Two arguments here: the type and its assembly.
                    case 157: return "The type {0} has the [PSerializable] custom attribute but the assembly {1} has not been processed by PostSharp. Make sure the assembly is processed by PostSharp.";
                    case 158: return "LocationValidationAdvice cannot be applied to property \"{0}\" because it is read-only.";
                    // Number 159 has no case. The single argument is the list of aspects that may
                    // form the cycle.
                    case 160: return "Cycle detected while executing IAspectProvider instances. Following aspects may be part of the cycle: \"{0}\"";
                    // One argument, the element that carries RequiresDebuggerAspectAttribute.
                    case 161: return "No DebuggerAspectEnhancer available for \"{0}\". RequiresDebuggerAspectAttribute will be ignored.";
                    // Two arguments: the advice, then the field.
                    case 162: return "Cannot bind member into field \"{1}\": advice \"{0}\" has null or empty array of possible member names. ";
                    // Four arguments, with {3} as trailing extra detail after the fixed sentence.
                    case 163: return "Cannot apply aspect \"{0}\" to target \"{1}\" in module \"{2}\". The target module is different from the currently processed module. {3}";
                    // Two arguments: the aspect and the method with the ref return.
                    case 164: return "Cannot apply the aspect \"{0}\" to method \"{1}\": applying this aspect to a method returning a managed pointer (ref return) is not supported.";
                    // Three arguments: advice, method, and the required return type.
                    case 165: return "Advice \"{0}\" is not valid on method \"{1}\": method return type must be \"{2}\".";
                    // Aspect and advice messages come in pairs: the aspect form points to
                    // UnsupportedTargetAction on the aspect, the advice form to the master advice.
                    // Pairs include 166 and 172, 171 and 173, 174 and 175, 185 and 186, 187 and
                    // 188, and 196 and 197.
                    case 166: return "Cannot apply the aspect \"{0}\" to target \"{1}\": the async interception can be applied only to methods with return type Task or Task<T>. You can suppress this error message by setting the UnsupportedTargetAction property on the aspect.";
                    case 167: return "Cannot apply the aspect \"{0}\" to \"{1}\": applying an aspect to {2} is not supported. Use MemberInfo.GetSemanticInfo().IsSelectable to evaluate whether the declaration is a legitimate aspect target.";
                    // Numbers 168 to 170 have no case. This one takes only the aspect.
                    case 171: return "Aspect \"{0}\" does not implement the non-async OnInvoke advice, therefore the UnsupportedTargetAction property cannot be set to Fallback.";
                    case 172: return "Cannot apply the advice \"{0}\" to target \"{1}\": the async interception can be applied only to methods with return type Task or Task<T>. You can suppress this error message by setting the UnsupportedTargetAction property on the master advice.";
                    case 173: return "Advice \"{0}\" is not grouped with non-async OnInvoke() advice, therefore the UnsupportedTargetAction property cannot be set to Fallback.";
                    // Numbers 174 and 175 take (aspect or advice, method); the text listing the
                    // allowed method kinds is identical in both.
                    case 174: return "Cannot apply the aspect \"{0}\" to method \"{1}\": OnMethodBoundary semantic advising currently can be applied only to iterator and enumerable methods, async methods and any methods returning Task, Task<T>, IEnumerable, IEnumerable<T>, IEnumerator, or IEnumerator<T> without by-reference parameters. You can suppress this error message by setting the UnsupportedTargetAction property on the aspect.";
                    case 175: return "Cannot apply the advice \"{0}\" to method \"{1}\": OnMethodBoundary semantic advising currently can be applied only to iterator and enumerable methods, async methods and any methods returning Task, Task<T>, IEnumerable, IEnumerable<T>, IEnumerator, or IEnumerator<T> without by-reference parameters. You can suppress this error message by setting the UnsupportedTargetAction property on the master advice.";
                    // Numbers 176 to 178 have no case. Numbers 179 to 182 take (aspect or advice,
                    // declaring type) for external constructors.
                    case 179: return "Cannot apply the aspect \"{0}\" to instance constructor of type \"{1}\": applying OnMethodBoundaryAspect and OnExceptionAspect to external instance constructor is not supported in this release. Restrict the application to methods.";
                    case 180: return "Cannot apply the aspect \"{0}\" to static constructor of type \"{1}\": applying OnMethodBoundaryAspect and OnExceptionAspect to external static constructor is not supported.";
                    case 181: return "Advice \"{0}\" is not valid on instance constructor of type \"{1}\": applying OnMethodEntryAdvice, OnMethodSuccessAdvice, OnMethodExitAdvice, and OnMethodExceptionAdvice to external instance constructor is not supported in this release. Restrict the application to methods.";
                    case 182: return "Advice \"{0}\" is not valid on static constructor of type \"{1}\": applying OnMethodEntryAdvice, OnMethodSuccessAdvice, OnMethodExitAdvice, and OnMethodExceptionAdvice to external static constructor is not supported.";
                    // Numbers 183 and 184 warn instead of reject; each takes the aspect or advice,
                    // then the external virtual method.
                    case 183: return "Applying the aspect \"{0}\" to virtual external method \"{1}\" may lead to unexpected behavior. Applying OnMethodBoundaryAspect, OnExceptionAspect, and MethodInterceptionAspect on external virtual methods in not fully supported.";
                    case 184: return "Applying the advice \"{0}\" to virtual external method \"{1}\" may lead to unexpected behavior. Applying OnMethodEntryAdvice, OnMethodSuccessAdvice, OnMethodExitAdvice, OnMethodExceptionAdvice, and OnMethodInvokeAdvice on external virtual methods in not fully supported.";
                    // Two arguments: the aspect and the method; the text names
                    // SemanticallyAdvisedMethodKinds and 'None' for suppression.
                    case 185: return "Semantic advising for the \"{0}\" aspect is enabled for the \"{1}\" method, but the OnInvokeAsync advice is not implemented. To suppress this message either implement the OnInvokeAsync method or set the SemanticallyAdvisedMethodKinds property of the aspect to 'None'.";
                    case 186: return "Semantic advising for the \"{0}\" advice is enabled for the \"{1}\" method, but the OnInvokeAsync advice is not implemented. To suppress this message either implement the [OnMethodInvokeAsyncAdvice] advice or set the SemanticallyAdvisedMethodKinds property of the master advice to 'None'.";
                    // Two arguments: the aspect and the Task-returning method.
                    case 187: return "Cannot apply the aspect \"{0}\" to method \"{1}\": this aspect must be applied semantically to any method returning Task, but the target framework does not support async calls. You can suppress this error message by setting the UnsupportedTargetAction property on the aspect.";
                    case 188: return "Cannot apply the advice \"{0}\" to method \"{1}\": this advice must be applied semantically to any method returning Task, but the target framework does not support async calls. You can suppress this error message by setting the UnsupportedTargetAction property on the master advice.";
                    // The # before {2} is literal, so a parameter index of 1 yields "#1".
                    case 189: return "Cannot apply the advice \"{0}\" to method the \"{1}\": the advice has a 'ref' parameter that binds to the 'in' parameter #{2} of the target method.";
                    // Three arguments: aspect, target, and the ref struct type.
                    case 190: return "Cannot apply the aspect \"{0}\" to target \"{1}\": applying an aspect to a ref struct (\"{2}\") is not supported.";
                    // Two arguments: the aspect and the interface or interface member.
                    case 191: return "Cannot apply the aspect \"{0}\" to \"{1}\": instance-scoped aspects cannot be applied to interfaces or members of interfaces types.";
                    // Three arguments: method, target type, and declaring type, as in the other
                    // introduction conflicts.
                    case 192: return "Cannot introduce method \"{0}\" into type \"{1}\" because it is already defined in type \"{2}\" and differs on parameter modifiers 'in' and 'ref'.";
                    // Three arguments: aspect, target, and the type name that could not be parsed.
                    case 193: return "Cannot apply the aspect \"{0}\" to target \"{1}\": provided type name \"{2}\" is not a valid assembly qualified type name.";
                    // Three arguments: the aspect, the type it implements, and the type it was
                    // expected to implement.
                    case 194: return "Aspect \"{0}\" implements \"{1}\" instead of \"{2}\". Are you using correct assembly references?";
                    // Two arguments: the intercepting aspect and the interface event.
                    case 195: return "\"{0}\" cannot intercept \"{1}\" because it is an instance event of an interface.";
                    // Numbers 196 and 197 take (aspect or advice, method) and are an aspect/advice
                    // pair.
                    case 196: return "Cannot apply aspect \"{0}\" to method \"{1}\": this aspect doesn't support semantic advising of C# 8 async iterator methods. You can suppress this error message by setting the UnsupportedTargetAction property on the aspect.";
                    case 197: return "Cannot apply advice \"{0}\" to method \"{1}\": this aspect doesn't support semantic advising of C# 8 async iterator methods. You can suppress this error message by setting the UnsupportedTargetAction property on the master advice.";
                    // Numbers 198 and 199 have no case. Two arguments: the aspect and the target
                    // type.
                    case 200: return "Cannot apply the aspect \"{0}\" to type \"{1}\", which is also an aspect.";
                    // Two arguments: the internal attribute and the target element in the other
                    // assembly.
                    case 201: return "Cannot copy the assembly-internal attribute \"{0}\" to \"{1}\" which is in another assembly. Make the attribute public or exclude it from being copied.";
                    // One argument, the target type.
                    case 202: return "Methods with an in parameter cannot be introduced into type \"{0}\" which is in an assembly that doesn't support readonly structs.";
                    // Number 203 has no case. Two arguments: the aspect and the element of method
                    // pointer type.
                    case 204: return "Cannot apply the aspect \"{0}\" to the target element \"{1}\". Applying aspects to fields, properties, and parameters of method pointer type is not supported.";
                    // Number 205 has no case. One argument, the aspect type; the rest is fixed
                    // text naming the PostSharpBinaryFormatterAllowed MSBuild property that
                    // suppresses the message.
                    case 206: return "Aspect \"{0}\" is annotated with [Serializable]. Using [Serializable] on aspects is not supported, because it necessitates use of BinaryFormatter at run time. BinaryFormatter is considered dangerous and its usage may result in a runtime exception depending on run-time settings. Please use [PSerializable] instead. If you are certain you need [Serializable], use PostSharpBinaryFormatterAllowed=True MSBuild property to suppress this message. See https://docs.example/binary-formatter for more information.";
                    // Every number without a case lands here, including 0, negative numbers,
                    // unused numbers such as 10 or 90, and anything above 206. The caller must be
                    // ready for null.
                    default: return null;
                }
            }
        }
    }
}
