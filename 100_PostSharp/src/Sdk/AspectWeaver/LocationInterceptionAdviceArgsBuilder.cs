/*
 * Specializes interception args building for locations: the base constructor receives the location
 * reflection builder and the location context items. The setter methods on LocationLevelAdviceArgs
 * are resolved by name in a nested Assets object taken from the module's cache.
 * EmitSetLocationProperties uses those setters to emit calls that fill in the location, its full
 * name and its short name on an args local.
 */
#region Using Directives

using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

#endregion

namespace PostSharp.Sdk.AspectWeaver;

public class LocationInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
{
    private readonly Assets assets;

    public LocationInterceptionAdviceArgsBuilder( AspectWeaverTask task )
        : base( task, ReflectionObjectBuilder.LocationInfo,
            MethodMappingContextItem.LocationInfo, MethodMappingContextItem.LocationInterceptionAdviceArgs )
    {
        // ReSharper disable once RedundantTypeArgumentsOfMethod
        this.assets = task.Project.Module.Cache.GetModuleItem<Assets>(
            m => new Assets( m ) );
    }

    private protected override IMethod SetReflectionObjectMethod => this.assets.LocationInterceptionArgsSetLocationMethod;

    public void EmitSetLocationProperties(AspectWeaverInstance aspectWeaverInstance,
        InstructionWriter writer, ILocalStorage args, PropertyDeclaration property,
        bool setLocation, bool setLocationFullName, bool setLocationName )
    {
        // Each enabled flag emits the same pattern (load args, load the value, call the setter),
        // and the three flags are independent of one another.
        if ( setLocation )
        {
            args.EmitLoad( writer );
            this.EmitLoadReflectionObject(aspectWeaverInstance, property, property.DeclaringType, writer );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LocationInterceptionArgsSetLocationMethod );
        }

        if ( setLocationFullName )
        {
            args.EmitLoad( writer );
            // The full name joins the declaring type's reflection name and the property name with
            // a dot, so Ns.Shop and Price give Ns.Shop.Price, emitted as a string constant.
            writer.EmitInstructionString( OpCodeNumber.Ldstr, property.DeclaringType.GetReflectionName() + "." + property.Name );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LocationInterceptionArgsSetLocationFullNameMethod );
        }

        if ( setLocationName )
        {
            args.EmitLoad( writer );
            writer.EmitInstructionString( OpCodeNumber.Ldstr, property.Name );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LocationInterceptionArgsSetLocationNameMethod );
        }
    }

    private class Assets
    {
        public readonly IMethod LocationInterceptionArgsSetLocationNameMethod;
        public readonly IMethod LocationInterceptionArgsSetLocationFullNameMethod;
        public readonly IMethod LocationInterceptionArgsSetLocationMethod;

        /// <summary>
        /// Setters are found by their accessor names, set_ plus the property name, and all three
        /// are looked up on LocationLevelAdviceArgs.
        /// </summary>
        public Assets( ModuleDeclaration module )
        {
            INamedType locationInterceptionArgsType =
                (INamedType) module.Cache.GetType( typeof(LocationLevelAdviceArgs) );

            this.LocationInterceptionArgsSetLocationNameMethod =
                module.FindMethod( locationInterceptionArgsType, "set_" + nameof( LocationLevelAdviceArgs.LocationName ) );

            this.LocationInterceptionArgsSetLocationFullNameMethod =
                module.FindMethod( locationInterceptionArgsType, "set_" + nameof(LocationLevelAdviceArgs.LocationFullName) );

            this.LocationInterceptionArgsSetLocationMethod =
                module.FindMethod( locationInterceptionArgsType, "set_" + nameof( LocationInterceptionArgs.Location ) );
        }
    }
}
