/*
 * Forms one link in a chain of serializer factory providers. Types that the parent plug-in reports
 * as serializable are handled here by the field-by-field FieldSerializer, and any other type goes
 * to the next provider. The same object acts as both provider and factory, and passes itself to
 * each FieldSerializer so that base types are resolved through this chain.
 */
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Serialization;

class SerializerFactoryProvider : ISerializerFactoryProvider, ISerializerFactory
{
    private readonly SerializableAspectWeaverPlugIn parent;
    private readonly ISerializerFactoryProvider nextProvider;
    private readonly ActivatorProvider activatorProvider;

    public SerializerFactoryProvider( ISerializerFactoryProvider nextProvider, SerializableAspectWeaverPlugIn parent, ActivatorProvider activatorProvider )
    {
        this.activatorProvider = activatorProvider;
        this.nextProvider = nextProvider;
        this.parent = parent;
    }
    public ActivatorProvider GetActivatorProvider()
    {
        return this.activatorProvider;
    }

    #region Implementation of ISerializerFactoryProvider

    public System.Type GetSurrogateType( System.Type type )
    {
        return null;
    }

    ISerializerFactory ISerializerFactoryProvider.GetSerializerFactory( System.Type type )
    {
        // This check runs first, so a type known to the parent plug-in never reaches the next
        // provider.
        if ( this.parent.ContainsSerializableType( type ) )
        {
            return this;
        }
        else if ( this.nextProvider != null )
        {
            // Writes an error for FieldInfo and its subclasses but still delegates, so the caller
            // gets whatever the next provider returns.
            if ( typeof(System.Reflection.FieldInfo ).IsAssignableFrom( type ) )
            {
                Message.Write( MessageLocation.Of( PostSharpEnvironment.CurrentProject.GetTargetAssembly(false)), SeverityType.Error, "LA0111", "Cannot serialize a FieldInfo into an aspect because a field can be transformed into a property by the weaver. Use a LocationInfo instead." );    
            }

            return this.nextProvider.GetSerializerFactory( type );
        }
        else
        {
            // With no next provider, unknown types get null, which ends FieldSerializer's
            // base-type recursion.
            return null;
        }
    }

    ISerializerFactoryProvider ISerializerFactoryProvider.NextProvider
    {
        get { return this.nextProvider; }
    }

    #endregion

    #region Implementation of ISerializerFactory

    ISerializer ISerializerFactory.CreateSerializer( System.Type type )
    {
        // The type argument is ignored; each call returns a fresh FieldSerializer.
        return new FieldSerializer( this, this.activatorProvider );
    }

    #endregion
}
