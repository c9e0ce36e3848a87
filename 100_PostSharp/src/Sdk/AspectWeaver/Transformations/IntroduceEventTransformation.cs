/*
 * Introduces an event, modelled on an event declared by the aspect, into a target type while
 * aspects are woven. The outer transformation holds the source event and the introduction
 * settings. CreateInstance builds a per-aspect-instance object whose Implement method does the
 * work. Implement first looks up an event of the same name and applies the configured override
 * action. It then either declares a new event with freshly implemented accessors, or implements
 * the accessors of an event the target type already declares, and copies the configured custom
 * attributes in both cases.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.WeavingSymbols;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    // <summary>
    // Represents an aspect transformation that introduces an event and that is used by the aspect weaver.
    // </summary>
    [SuppressMessage("Microsoft.Design", "CA1049:TypesThatOwnNativeResourcesShouldBeDisposable")]
    internal class IntroduceEventTransformation : IntroduceMemberTransformation
    {
        /// <summary>
        /// Template event from the aspect; its name, attributes, event type, nullable context and
        /// accessor semantics are reproduced on the target.
        /// </summary>
        private readonly EventDeclaration sourceEvent;
        /// <summary>
        /// Supplies the override action, the generic context for accessor references and the custom
        /// attributes to copy.
        /// </summary>
        private readonly IntroduceMemberStaticInfo parentIntroduceMemberInfo;
        /// <summary>
        /// Handed unchanged to GetMethodSemantics together with the source event.
        /// </summary>
        private readonly IntroduceMemberStaticInfoDictionary membersIntroduceMemberInfo;

        /// <summary>
        /// Initializes a new <see cref="IntroduceEventTransformation"/> instance.
        /// </summary>
        /// <param name="parentAspectWeaver">Parent AspectWeaving.</param>
        /// <param name="sourceEvent">Source event.</param>
        /// <param name="introduceMemberInfo">Specification of the event semantics introduction.</param>
        public IntroduceEventTransformation(AspectWeaver parentAspectWeaver, EventDeclaration sourceEvent,
            IntroduceMemberStaticInfo introduceMemberInfo, IntroduceMemberStaticInfoDictionary membersIntroduceMemberInfo)
            : base(parentAspectWeaver, sourceEvent.Name)
        {
            this.parentIntroduceMemberInfo = introduceMemberInfo;
            this.sourceEvent = sourceEvent;
            this.membersIntroduceMemberInfo = membersIntroduceMemberInfo;
        }

        /// <summary>
        /// Creates a <see cref="AspectWeaverTransformationInstance"/> carrying
        /// transformation data (<see cref="AspectWeaverTransformationInstance.Specification"/>).
        /// </summary>
        /// <param name="aspectWeaverInstance">Parent aspect weaving instance.</param>
        /// <param name="symJoinPointAttributes">Attributes defined on the symbolic join point.</param>
        public AspectWeaverTransformationInstance CreateInstance(
            AspectWeaverInstance aspectWeaverInstance,
            SymJoinPointAttributes symJoinPointAttributes )
        {
            // Every instance shares this transformation's fields, so one transformation can be
            // applied for several aspect instances.
            return new IntroduceEventTransformationInstance( this, aspectWeaverInstance, symJoinPointAttributes );
        }

        private class IntroduceEventTransformationInstance : IntroduceMemberTransformationInstance
        {
            private readonly IntroduceEventTransformation parent;

            public IntroduceEventTransformationInstance( IntroduceEventTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
                this.parent = parent;
            }

            /// <summary>
            /// Implements the current transformation step.
            /// </summary>
            /// <param name="context">Context of the transformation, conatining
            /// the advised element and the aspect implementation provider.</param>
            public override void Implement( TransformationContext context )
            {
                // The advised element must be a type definition; any other element makes this cast
                // throw InvalidCastException.
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;
                EventDeclaration sourceEvent = this.parent.sourceEvent;

                // Determine whether the event already exists.
                GenericEventReference existingEvent = targetType.FindEvent( sourceEvent.Name );

                // The name lookup can return an event inherited from a base type, which is why
                // DeclaringType is compared with targetType further down.
                if ( existingEvent != null )
                {
                    // Ignore leaves the target untouched and adds no join point.
                    if ( parent.parentIntroduceMemberInfo.Properties.OverrideAction == MemberOverrideAction.Ignore )
                    {
                        return;
                    }

                    // Fail reports LA0060 on the existing event, naming the event, the target type
                    // and the declaring type, and introduces nothing.
                    if ( parent.parentIntroduceMemberInfo.Properties.OverrideAction == MemberOverrideAction.Fail )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            existingEvent.Event,
                            SeverityType.Error,
                            "LA0060",
                            new object[] { sourceEvent.Name, targetType, existingEvent.Event.DeclaringType } );
                        return;
                    }

                    // For the remaining actions, the existing event's type, resolved in the target
                    // type's context, must equal the source event's type before anything is
                    // overridden.
                    if ( !existingEvent.GetEventType( targetType ).Equals( sourceEvent.EventType ) )
                    {
                        // A type mismatch is reported as LA0064, except under OverrideOrIgnore,
                        // which skips the event silently; neither case changes the target.
                        if ( parent.parentIntroduceMemberInfo.Properties.OverrideAction != MemberOverrideAction.OverrideOrIgnore )
                        {
                            AspectWeaverMessageSource.Instance.Write(
                                existingEvent.Event,
                                SeverityType.Error,
                                "LA0064",
                                new object[] { sourceEvent.Name, targetType, existingEvent.Event.DeclaringType } );
                        }

                        return;
                    }
                }

                // Each entry pairs a source accessor (its method, semantic and custom attributes)
                // with the data ImplementMethod needs. A null result means there is nothing to
                // weave.
                var semantics = this.GetMethodSemantics( targetType, sourceEvent, this.parent.parentIntroduceMemberInfo.GenericContext, this.parent.membersIntroduceMemberInfo );
                if ( semantics == null )
                {
                    return;
                }

                // A new event is declared when no event has the name, or when the one found is
                // inherited. In the inherited case the join point is described as an override.
                if ( existingEvent == null || existingEvent.Event.DeclaringType != targetType )
                {
                    // An explicit description in the join point attributes takes precedence over
                    // the generated "Introduces" or "Overrides" text.
                    if ( context.MustAddSymJoinPoint )
                    {
                        if ( this.SymJoinPointAttributes.Description != null )
                        {
                            this.AddSymJoinPoint( context );
                        }
                        else if ( existingEvent == null )
                        {
                            this.AddSymJoinPoint( context, "Introduces event " + sourceEvent.Name );
                        }
                        else
                        {
                            this.AddSymJoinPoint( context, "Overrides event " + sourceEvent.Name );
                        }
                    }

                    // Create the new event.
                    var newEvent = new EventDeclaration
                                   {
                                       Name = sourceEvent.Name,
                                       Attributes = sourceEvent.Attributes
                                   };

                    // newEvent.Module is read only after the event has been added to targetType.
                    // The event type is translated into that module and its generic arguments are
                    // mapped through the aspect type's generic context.
                    targetType.Events.Add( newEvent );
                    newEvent.EventType = sourceEvent.EventType
                        .TranslateType( newEvent.Module )
                        .MapGenericArguments( this.AspectWeaverInstance.AspectType.GetGenericContext( GenericContextOptions.None ) );

                    // Each source accessor becomes a new method in the target type, and that
                    // method is attached to the event under the same semantic. For example, an add
                    // accessor stays an add accessor.
                    foreach ( var method in semantics )
                    {
                        MethodDefDeclaration newMethod = ImplementMethod(context, targetType,
                                new GenericMethodReference(method.Key.Method, this.parent.parentIntroduceMemberInfo.GenericContext),
                                method.Value,
                                false);

                        MethodSemanticDeclaration semantic = new MethodSemanticDeclaration(method.Key.Semantic, newMethod);
                        newEvent.Members.Add(semantic);

                        // Custom attributes on the source semantic are cloned into the new event's
                        // module rather than shared across modules.
                        CollectionHelper.AddRangeClonedTo(
                            method.Key.CustomAttributes,
                            semantic.CustomAttributes,
                            newEvent.Module );
                    }

                    // The configured attributes are copied first, then the compiler-generated
                    // marker is added and the source event's nullable context is carried over.
                    CopyCustomAttributesHelper.CopyCustomAttributes(
                        this.parent.parentIntroduceMemberInfo.CopyCustomAttributeInfos,
                        newEvent );

                    CompilerGeneratedAttributeHelper.AddAttributes( newEvent );
                    NullableAttributeHelper.CopyNullableContextAsNullable( sourceEvent, newEvent );
                    return;
                }

                // Reached only when the event is declared by targetType itself. No event or join
                // point is created; only the accessor methods are implemented.
                foreach ( var method in semantics )
                {
                    this.ImplementMethod( context, targetType,
                        new GenericMethodReference( method.Key.Method, this.parent.parentIntroduceMemberInfo.GenericContext ),
                        method.Value, false );
                }

                // The configured custom attributes are copied onto the event that the target type
                // already declares.
                if ( existingEvent.Event.DeclaringType == targetType )
                {
                    CopyCustomAttributesHelper.CopyCustomAttributes(
                        this.parent.parentIntroduceMemberInfo.CopyCustomAttributeInfos,
                        existingEvent.Event );
                }
            }
        }

        /// <summary>
        /// Gets the description of the transformation.
        /// </summary>
        /// <param name="semantic">Semantic of one advice.</param>
        /// <returns>Description of the transformation.</returns>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            // The semantic argument is not used, so every accessor of the event gets the same
            // text.
            return string.Format( CultureInfo.InvariantCulture, "Introduces event {0}", sourceEvent.Name );
        }
    }
}
