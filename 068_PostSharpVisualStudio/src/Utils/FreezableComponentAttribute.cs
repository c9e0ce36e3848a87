/*
 * A PostSharp instance-level aspect for MEF components that freezes the target object once its
 * imports are satisfied. At build time ProvideAspects adds a FreezableAttribute to the target
 * unless one is already there. The introduced IPartImportsSatisfiedNotification implementation
 * first runs the target's own OnImportsSatisfied, if it has one, and then calls Freeze through
 * IFreezable. The custom serializer stores no state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;


namespace PostSharp.VisualStudio.Utils
{
    [MulticastAttributeUsage(Inheritance = MulticastInheritance.Strict)]
    [IntroduceInterface(typeof(IPartImportsSatisfiedNotification), OverrideAction = InterfaceOverrideAction.Ignore)]
    [Serializer(typeof(FreezableComponentAttribute.Serializer))]
    internal class FreezableComponentAttribute : InstanceLevelAspect, IPartImportsSatisfiedNotification, IAspectProvider
    {
        /// <summary>
        /// Bound to the target's own OnImportsSatisfied when it has one; IsRequired = false leaves
        /// it null otherwise. BeforeIntroductions binds it to the original method rather than to
        /// the introduced one.
        /// </summary>
        [ImportMember("OnImportsSatisfied", IsRequired = false, Order = ImportMemberOrder.BeforeIntroductions)]
        public Action OnImportsSatisfiedBaseMethod;
        
        [IntroduceMember(
            OverrideAction = MemberOverrideAction.Ignore,
            Visibility = Visibility.Public,
            IsVirtual = true)]
        public void OnImportsSatisfied()
        {
            // Running the target's handler first lets it still modify the object before the object
            // becomes frozen.
            if (this.OnImportsSatisfiedBaseMethod != null)
            {
                this.OnImportsSatisfiedBaseMethod();
            }

            ((IFreezable)this.Instance).Freeze();
        }

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            var aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);
            var hasFreezableAspect = aspectRepositoryService.HasAspect(targetElement, typeof(FreezableAttribute));

            // Returning null when the aspect is already present avoids adding FreezableAttribute
            // twice.
            if (!hasFreezableAspect)
            {
                return new[] { new AspectInstance(targetElement, new FreezableAttribute()) };
            }

            return null;
        }

        /// <summary>
        /// The aspect has no fields to carry, so nothing is written or read, and CreateInstance
        /// returns a new default instance.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer() {}

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                FreezableComponentAttribute instance = (FreezableComponentAttribute)obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments)
            {
                FreezableComponentAttribute instance = (FreezableComponentAttribute)obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new FreezableComponentAttribute();
            }
        }
    }
}
