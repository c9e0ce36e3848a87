/*
 * Weaves the null aspect on events. It is built with a shared default configuration and needs
 * neither a runtime aspect instance nor a runtime reflection object. Each event target gets a
 * nested instance that registers only a null transformation, labelled with the aspect's display
 * name and carrying the instance's dependencies.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Aspect weaver for the <see cref="NullAspect"/>, which actually does NOTHING: it
    /// only checks that the <see cref="NullAspect"/> can be weaved.
    /// </summary>
    /// <seealso cref="NullAspect"/>
    /// <seealso cref="NullTransformation"/>
    internal class EventLevelNullAspectWeaver : EventLevelAspectWeaver
    {
        /// <summary>
        /// One attribute is shared by all weaver objects of this class and serves as their default
        /// configuration.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfigurationAttribute = new AspectConfigurationAttribute();

        public EventLevelNullAspectWeaver() : base(defaultConfigurationAttribute)
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            // These assignments follow base.Initialize so they override anything the base
            // initialization set for these two flags.
            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            // Builds the event-level instance, which casts the target reflection object to
            // EventInfo in its constructor.
            return new EventLevelNullAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private class EventLevelNullAspectWeaverInstance : EventLevelAspectWeaverInstance
        {
            public EventLevelNullAspectWeaverInstance(EventLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // A null transformation is the only change contributed for the event; the
                // dependencies still travel with it.
                adder.AddNullTransformation(this.TargetElement, this.AspectWeaver.GetAspectDisplayName(), this.Dependencies);
            }
    }    

}
}
