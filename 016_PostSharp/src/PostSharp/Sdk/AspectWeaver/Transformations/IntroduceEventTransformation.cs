/*
 * Adds an event taken from an aspect to a target type during weaving. The transformation keeps the
 * source event and the introduction settings, and CreateInstance hands them to a per-weaver
 * instance whose Implement does the work. Implement first looks up an event of the same name on
 * the target and settles any clash through the attribute's OverrideAction, then asks
 * GetMethodSemantics for the accessors to weave. When no event exists, or the one found is
 * declared on a base type, a new event is built on the target and each accessor is implemented and
 * attached to it. When the target already declares the event, only the accessor bodies are
 * implemented.
 */
#define ASSERT
using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver.Transformations;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal class IntroduceEventTransformation : IntroduceMemberTransformation
    {
        /// <summary>
        /// Template event whose name, attributes, type and accessors are reproduced on the target.
        /// </summary>
        private readonly EventDeclaration sourceEvent;
        /// <summary>
        /// Settings of the introduction as a whole: its Attribute supplies OverrideAction, and
        /// CopyCustomAttributeInfos lists the attributes copied onto the resulting event.
        /// </summary>
        private readonly IntroduceMemberStaticInfo parentIntroduceMemberInfo;
        /// <summary>
        /// Per-accessor settings, handed to GetMethodSemantics to build the accessor map.
        /// </summary>
        private readonly IntroduceMemberStaticInfoDictionary membersIntroduceMemberInfo;

        public IntroduceEventTransformation(AspectWeaver parentAspectWeaver, EventDeclaration sourceEvent, IntroduceMemberStaticInfo introduceMemberInfo, IntroduceMemberStaticInfoDictionary membersIntroduceMemberInfo)
            : base(parentAspectWeaver, sourceEvent.Name)
        {
            this.parentIntroduceMemberInfo = introduceMemberInfo;
            this.sourceEvent = sourceEvent;
            this.membersIntroduceMemberInfo = membersIntroduceMemberInfo;
        }


        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new IntroduceEventTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// The semantic argument is not used, so every accessor gets the same display name.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format("Introduce event {0}", this.sourceEvent.Name);
        }

        class IntroduceEventTransformationInstance : IntroduceMemberTransformationInstance
        {
            private readonly IntroduceEventTransformation parent;

            public IntroduceEventTransformationInstance(IntroduceEventTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }


            public override void Implement(AspectInfrastructure.TransformationContext context)
            {

                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

                // The lookup is by name only, so it can return an event inherited from a base type
                // as well as one declared on targetType itself.
                GenericEventReference hostingEvent = targetType.FindEvent(parent.sourceEvent.Name);

                // Manage conflicts.
                if (hostingEvent != null)
                {
                    // Ignore skips the whole introduction without any message.
                    if (parent.parentIntroduceMemberInfo.Attribute.OverrideAction == MemberOverrideAction.Ignore)
                        return;

                    // Fail reports LA0060 with the event name, the target and the type that
                    // declares the existing event.
                    if (parent.parentIntroduceMemberInfo.Attribute.OverrideAction == MemberOverrideAction.Fail)
                    {
                        AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0060",
                                                                 parent.sourceEvent.Name, targetType,
                                                                 hostingEvent.Event.DeclaringType);
                        return;
                    }

                    // An existing event of a different type cannot be reused. OverrideOrIgnore
                    // drops the introduction silently, any other remaining action reports LA0064,
                    // and both stop here.
                    if (!hostingEvent.GetEventType(targetType).Equals(parent.sourceEvent.EventType))
                    {
                        if (parent.parentIntroduceMemberInfo.Attribute.OverrideAction != MemberOverrideAction.OverrideOrIgnore)
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0064",
                                                                     parent.sourceEvent.Name, targetType,
                                                                     hostingEvent.Event.DeclaringType);

                        return;
                    }
                }

                IntroduceMemberInfoDictionary introducedMethodInfo = GetMethodSemantics(targetType, parent.sourceEvent,
                                                                                        this.parent.
                                                                                            membersIntroduceMemberInfo);
                // A null map ends the step with nothing added to the target.
                if (introducedMethodInfo == null) return;


                // A new event is needed both when none exists and when the one found belongs to a
                // base type. In the second case the new declaration on targetType hides the
                // inherited one, which is why the symbol join point is labelled Override rather
                // than Introduce.
                if (hostingEvent == null || hostingEvent.Event.DeclaringType != targetType)
                {
                    if ( context.MustAddSymJoinPoint )
                    {
                        if ( hostingEvent == null )
                            this.AddSymJoinPoint( context, "Introduce event " + parent.sourceEvent.Name );
                        else
                            this.AddSymJoinPoint( context, "Override event " + parent.sourceEvent.Name );
                    }

                    EventDeclaration newHostingEvent = new EventDeclaration {Name = parent.sourceEvent.Name, Attributes = parent.sourceEvent.Attributes};
                    // The event is attached to targetType before its Module is read, both for
                    // translating the event type and for cloning attributes below.
                    targetType.Events.Add(newHostingEvent);
                    newHostingEvent.EventType = parent.sourceEvent.EventType.TranslateType(newHostingEvent.Module);


                    foreach (KeyValuePair<MethodSemanticDeclaration, IntroduceMemberInfo> pair in introducedMethodInfo)
                    {
                        // Each accessor (for example add and remove) is woven into targetType and
                        // then linked to the new event under the same semantic, with the source
                        // semantic's custom attributes cloned into the target module.
                        MethodDefDeclaration method = ImplementMethod(context, targetType, pair.Key.Method,
                                                                      pair.Value);
                        MethodSemanticDeclaration methodSemantic = new MethodSemanticDeclaration(pair.Key.Semantic, method);
                        newHostingEvent.Members.Add(methodSemantic);

                        CodeModel.Collections.CollectionHelper.AddRangeCloned(pair.Key.CustomAttributes, methodSemantic.CustomAttributes, newHostingEvent.Module);
                    }

                    // Attributes listed in CopyCustomAttributeInfos go onto the newly built event,
                    // not onto its accessors.
                    CopyCustomAttributesHelper.CopyCustomAttributes(parent.parentIntroduceMemberInfo.CopyCustomAttributeInfos, newHostingEvent);

                }
                else
                {
                    // Implement methods on the child event.
                    foreach (KeyValuePair<MethodSemanticDeclaration, IntroduceMemberInfo> pair in introducedMethodInfo)
                    {
                        // Implement them on the child event.
                        ImplementMethod(context, targetType, pair.Key.Method, pair.Value);
                    }

                    if (hostingEvent.Event.DeclaringType == targetType)
                        CopyCustomAttributesHelper.CopyCustomAttributes(parent.parentIntroduceMemberInfo.CopyCustomAttributeInfos, hostingEvent.Event);
                }
            }
        }
    }
}
