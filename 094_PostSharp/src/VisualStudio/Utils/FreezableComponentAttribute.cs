/*
 * Makes a MEF component freeze itself once its imports are satisfied. It introduces
 * IPartImportsSatisfiedNotification.OnImportsSatisfied, which runs any existing implementation and
 * then calls Freeze on the target. Through ProvideAspects, it also applies FreezableAttribute to a
 * target that lacks one, so the instance it casts to IFreezable has that aspect. The nested
 * serializer carries no state.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Utils
{
    [MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict )]
    [Serializer( typeof ( Serializer ) )]
    [IntroduceInterface( typeof( IPartImportsSatisfiedNotification ), OverrideAction = InterfaceOverrideAction.Ignore )]
    class FreezableComponentAttribute : InstanceLevelAspect, IPartImportsSatisfiedNotification, IAspectProvider
    {
        /// <summary>
        /// Bound before introductions, so it points at the target's own OnImportsSatisfied when
        /// there is one and stays null otherwise.
        /// </summary>
        [ImportMember( "OnImportsSatisfied", Order = ImportMemberOrder.BeforeIntroductions )]
        public Action OnImportsSatisfiedBaseMethod;

        public FreezableComponentAttribute()
        {
        }

        protected FreezableComponentAttribute( PortableFormatterConstructorContext context )
        {
        }

        [IntroduceMember( Visibility = Visibility.Public, OverrideAction = MemberOverrideAction.OverrideOrFail, IsVirtual = true )]
        public void OnImportsSatisfied()
        {
            if (OnImportsSatisfiedBaseMethod != null) { OnImportsSatisfiedBaseMethod(); }
            ((IFreezable)this.Instance).Freeze();
        }

        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            var repository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );

            if ( !repository.HasAspect( targetElement, typeof( FreezableAttribute ) ) )
            {
                return new[]
                {
                    new AspectInstance( targetElement, new FreezableAttribute())
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The aspect has no fields, so nothing is written or read, and a new instance is built
        /// through the serialization constructor.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer() { }

            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var value = (FreezableComponentAttribute)obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var value = (FreezableComponentAttribute)obj;
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new FreezableComponentAttribute( null );
            }
        }
    }
}
