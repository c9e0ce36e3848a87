/*
 * Tracks, on each instance of the target type, whether one of its own constructors is running, in
 * an introduced protected flag. The entry advice sets the flag through the imported property, and
 * the exit advice clears it.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Patterns.Model
{
    [AspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    public class ConstructorExecutingAspect : PostSharp.Aspects.InstanceLevelAspect
    {
        [ImportMember("__IsConstructorExecuting")]
        public Property<bool> IsConstructorRunningProperty;

        /// <summary>
        /// Weaving fails if the target type already declares a member with this name.
        /// </summary>
        [IntroduceMember(OverrideAction = MemberOverrideAction.Fail, Visibility = Visibility.Family)]
        public bool __IsConstructorExecuting { get; set; }

        /// <summary>
        /// Selects public and non-public instance constructors declared directly on the target
        /// type, leaving out inherited ones.
        /// </summary>
        private IEnumerable<ConstructorInfo> SelectConstructors( Type type )
        {
            return ReflectionApiWrapper.GetConstructors(type, Utilities.BindingFlags.Public | Utilities.BindingFlags.NonPublic | Utilities.BindingFlags.Instance |
                                        Utilities.BindingFlags.DeclaredOnly);
        }

        [OnMethodEntryAdvice]
        [MethodPointcut("SelectConstructors")]
        public void OnConstructorEntry(MethodExecutionArgs args)
        {
            this.IsConstructorRunningProperty.Set( true );
        }

        /// <summary>
        /// Naming OnConstructorEntry as Master applies this advice to the constructors that
        /// SelectConstructors returns.
        /// </summary>
        [OnMethodExitAdvice(Master = "OnConstructorEntry")]
        public void OnConstructorExit(MethodExecutionArgs args)
        {
            this.IsConstructorRunningProperty.Set( false );
        }
    }
}
