/*
 * Weaver instance for an aspect applied to a location. The constructor casts the target reflection
 * object to LocationInfo. After the base initialization, InitializeAspect runs the aspect's
 * compile-time initialization against that location through the weaver's weave-time closure, but
 * only when the aspect implements ILocationLevelAspectBuildSemantics.
 */
#region using directives

using System;
using PostSharp.Aspects;
using PostSharp.Reflection;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    public abstract class LocationLevelAspectWeaverInstance : AspectWeaverInstance
    {
        private LocationInfo targetReflectionLocation;

        protected LocationLevelAspectWeaverInstance( LocationLevelAspectWeaver aspectWeaver,
                                                     AspectInstanceInfo aspectInstanceInfo )
            : base( aspectWeaver, aspectInstanceInfo )
        {
            // The cast throws InvalidCastException if the target reflection object is not a
            // LocationInfo.
            this.TargetReflectionLocation = (LocationInfo) this.TargetReflectionObject;
        }

        public override void InitializeAspect()
        {
            base.InitializeAspect();

            ILocationLevelAspectBuildSemantics aspect = this.Aspect as ILocationLevelAspectBuildSemantics;

            // Aspects without build semantics skip compile-time initialization; the base
            // initialization above still runs.
            if ( aspect != null )
            {
                this.AspectWeaver.RunOnWeaveTimeClosure( this.AspectWeaver.AspectType, ()
                    =>
                    aspect.CompileTimeInitialize(
                        this.TargetReflectionLocation,
                        null ), new Type[0] );
            }
        }

        public LocationInfo TargetReflectionLocation
        {
            get { return this.targetReflectionLocation; }
            private set { this.targetReflectionLocation = value; }
        }

        public ILocationLevelAspect LocationLevelAspect
        {
            get { return (ILocationLevelAspect) this.Aspect; }
        }
    }
}
