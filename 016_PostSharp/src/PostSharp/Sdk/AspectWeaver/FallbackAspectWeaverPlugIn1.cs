namespace PostSharp.Sdk.AspectWeaver
{
    using PostSharp.Aspects;


    public sealed class FallbackAspectWeaverPlugIn1 : AspectWeaverPlugIn
    {
        /*
         * These plug-ins have a low priority (200) to ensure that they will execute after
         * all other plug-ins that may provide weaving services in addition to the basic
         * core weaving capability.
         */

        public FallbackAspectWeaverPlugIn1()
            : base( 200 )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.BindAspectWeaver<IMethodLevelAspect, NullMethodLevelAspectWeaver>();
            this.BindAspectWeaver<ITypeLevelAspect, NullTypeLevelAspectWeaver>();
            this.BindAspectWeaver<IFieldLevelAspect, FieldLevelNullWeaver>();
            this.BindAspectWeaver<ILocationLevelAspect, LocationLevelNullWeaver>();
            this.BindAspectWeaver<IEventLevelAspect, EventLevelNullWeaver>();
            this.BindAspectWeaver<IAssemblyLevelAspect, AssemblyLevelNullWeaver>();
        }
    }

    public sealed class FallbackAspectWeaverPlugIn2 : AspectWeaverPlugIn
    {
        /*
         * These plug-ins have a low priority (201) to ensure that they will execute after
         * all other plug-ins that may provide weaving services in addition to the basic
         * core weaving capability.
         */

        public FallbackAspectWeaverPlugIn2()
            : base( 201 )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.BindAspectWeaver<IAspect, CustomAttributeAspectWeaver>();
        }
    }
}
