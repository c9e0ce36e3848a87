/*
 * PostSharp aspect that makes an MEF-composed class freeze itself once its imports are satisfied.
 * It adds IPartImportsSatisfiedNotification when the class lacks it and introduces an
 * OnImportsSatisfied that runs any existing implementation before calling Freeze. It also adds a
 * FreezableAttribute to the same target, which is what lets the instance be cast to IFreezable.
 * The nested serializer writes and reads nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Utils
{
    [MulticastAttributeUsage( Inheritance = MulticastInheritance.Strict )]
    [IntroduceInterface( typeof( IPartImportsSatisfiedNotification ), OverrideAction = InterfaceOverrideAction.Ignore )]
    [Serializer( typeof( FreezableComponentAttribute.Serializer ) )]
    internal class FreezableComponentAttribute : InstanceLevelAspect, IPartImportsSatisfiedNotification, IAspectProvider
    {
        /// <summary>
        /// Binds to the target's own OnImportsSatisfied before introductions are applied, so it
        /// points at the class's method and not at the introduced one; it is null when the class
        /// has none.
        /// </summary>
        [ImportMember( "OnImportsSatisfied", IsRequired = false, Order = ImportMemberOrder.BeforeIntroductions )]
        public Action OnImportsSatisfiedBaseMethod;

        [IntroduceMember( OverrideAction = MemberOverrideAction.OverrideOrFail, Visibility = Visibility.Public, IsVirtual = true )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        public void OnImportsSatisfied()
        {
            // The base method runs first so that state set while handling imports is in place
            // before Freeze.
            if ( this.OnImportsSatisfiedBaseMethod != null )
            {
                this.OnImportsSatisfiedBaseMethod();
            }

            ( (IFreezable) this.Instance ).Freeze();
        }

        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            var repository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );

            // FreezableAttribute is added only when absent, so a target already marked does not
            // get it twice; null means no extra aspects.
            if ( !repository.HasAspect( targetElement, typeof( FreezableAttribute ) ) )
            {
                return new[] { new AspectInstance( targetElement, new FreezableAttribute() ) };
            }
            else
            {
                return null;
            }
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer() {}

            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                FreezableComponentAttribute a = (FreezableComponentAttribute) obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                FreezableComponentAttribute a = (FreezableComponentAttribute) obj;
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // The instance is built through the protected constructor, whose context argument
                // is ignored.
                return new FreezableComponentAttribute( null );
            }
        }

        public FreezableComponentAttribute() {}

        protected FreezableComponentAttribute( PortableFormatterConstructorContext context ) {}
    }
}
