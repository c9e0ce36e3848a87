/*
 * Gives aspects on fields and properties empty defaults for their build-time and run-time hooks,
 * and routes the untyped validation call to a typed one. CompileTimeValidateCore turns the raw
 * target into a LocationInfo and hands it to CompileTimeValidate, which accepts every location
 * unless a subclass overrides it.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the aspects applied to fields, properties and parameters.
    /// </summary>
    [Serializable]
    [MulticastAttributeUsage( MulticastTargets.Field | MulticastTargets.Property )]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property |
                     AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class LocationLevelAspect : Aspect, ILocationLevelAspect, ILocationLevelAspectBuildSemantics
    {
        public virtual void CompileTimeInitialize( LocationInfo targetLocation, AspectInfo aspectInfo )
        {
        }

        public virtual bool CompileTimeValidate( LocationInfo locationInfo )
        {
            return true;
        }

        public virtual void RuntimeInitialize( LocationInfo locationInfo )
        {
        }

        internal override bool CompileTimeValidateCore( object target )
        {
            // The raw target comes in as object, so it is converted before the typed hook sees it.
            return this.CompileTimeValidate( LocationInfo.ToLocationInfo( target ) );
        }
    }
}
