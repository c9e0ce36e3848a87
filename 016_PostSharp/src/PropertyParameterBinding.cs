/*
 * Binds an advice parameter to a local that holds the value of a property or field. DefineStorage
 * creates that local, typed from the property or field, and records it in the group's
 * PropertyState. EmitLoadParameter, EmitLoadValue and EmitStoreValue all use that recorded local,
 * so DefineStorage has to run for a state before any of them. ValidateInstance checks the
 * parameter type against the property's type.
 */
using System;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class PropertyBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new PropertyBindingGroup( this, adviceGroup );
    }

    private sealed class PropertyBindingGroup : AdviceParameterBindingGroup
    {
        public PropertyBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        /// <summary>
        /// Each state gets its own PropertyState, and so its own value local.
        /// </summary>
        public override object CreateState()
        {
            return new PropertyState();
        }

        public override bool Validate()
        {
            return base.Validate();
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            return new PropertyParameterBinding( this, adviceInfo, parameter, attribute );
        }
    }
}

internal class PropertyParameterBinding : AdviceParameterBinding
{
    public PropertyParameterBinding( AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
        AdviceParameterAttribute attribute ) : base( parent, adviceInfo, parameter, attribute )
    {
    }

    public override bool ValidateInstance( ref AdviceParameterBindingInstanceContext context )
    {
        if ( !base.ValidateInstance( ref context ) ) return false;
        // This cast assumes the target is a property; any other declaration throws
        // InvalidCastException here.
        PropertyDeclaration metadataTarget = (PropertyDeclaration) context.TargetDeclaration;

        // Check that the parameter type is compatible.
        ITypeSignature propertyTypeDecl = metadataTarget.PropertyType;

        // The declaring type's generic context is passed, so a property typed with a type
        // parameter of its class can be matched.
        if ( !context.RequireParameterType( this.Parameter, propertyTypeDecl, metadataTarget.DeclaringType.GetGenericContext( GenericContextOptions.None ) ) )
            return false;

        return true;
    }

    public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
    {
        PropertyState localVariables = (PropertyState) context.State;

        // A by-reference parameter receives the local's address, so the advice can write through
        // it. Otherwise the advice gets a copy of the current value.
        if ( this.Parameter.ParameterType.BelongsToClassification( TypeClassifications.ManagedPointer ) )
        {
            localVariables.StorageTarget.EmitLoadAddress( context.InstructionWriter );
        }
        else
        {
            localVariables.StorageTarget.EmitLoad( context.InstructionWriter );
        }
    }

    internal void DefineStorage( MethodMapping expandedState, MetadataDeclaration metadataDeclaration,
        MethodBodyDeclaration methodBody, object state )
    {
        ITypeSignature type;

        // Anything that is not a property is cast to a field definition, so only properties and
        // fields are accepted here.
        PropertyDeclaration property = metadataDeclaration as PropertyDeclaration;

        if ( property != null )
            type = property.PropertyType;
        else
            type = ((FieldDefDeclaration) metadataDeclaration).FieldType;

        PropertyState localVariables = (PropertyState) state;
        // Overwrites any local recorded earlier for this state.
        localVariables.StorageTarget = expandedState.DefineLocalStorage( type, methodBody.RootInstructionBlock, "value", false );
    }

    internal void EmitLoadValue( InstructionWriter writer, object state )
    {
        PropertyState localVariables = (PropertyState) state;
        localVariables.StorageTarget.EmitLoad( writer );
    }

    /// <summary>
    /// The generator emits the instructions that push the value, and the storage then writes it
    /// into the recorded local.
    /// </summary>
    internal void EmitStoreValue( InstructionWriter writer, object state, Action<InstructionWriter> generator )
    {
        PropertyState localVariables = (PropertyState) state;
        localVariables.StorageTarget.EmitStore( writer, generator );
    }
}
