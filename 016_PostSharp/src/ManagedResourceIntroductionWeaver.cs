/*
 * Weaves an aspect that adds a named managed resource to the assembly manifest. The weaver holds
 * one ManagedResourceTransformation shared by all of its weaver instances. Each weaver instance
 * registers, on its target element, a ManagedResourceTransformationInstance that reads the
 * resource name and bytes from the aspect's ManagedResourceIntroductionAspectConfiguration when it
 * is created. When implemented, that transformation instance deletes manifest resources with the
 * same name and adds a new one whose content is served from those bytes.
 */
using System.IO;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.User.Metrics;

internal sealed class ManagedResourceIntroductionWeaver: PostSharp.Sdk.AspectWeaver.AspectWeavers.AssemblyLevelAspectWeaver
{
    private readonly ManagedResourceTransformation resourceStructuralTransformation;
  
    public ManagedResourceIntroductionWeaver()
        : base( null )
    {
        this.resourceStructuralTransformation = new ManagedResourceTransformation( this );
        // The shown transformation only edits the manifest, so this weaver asks for neither a
        // runtime aspect instance nor a runtime reflection object.
        this.RequiresRuntimeInstance = false;
        this.RequiresRuntimeReflectionObject = false;

        // The feature is recorded once per constructed weaver, unless feature usage is suppressed
        // for it.
        if ( !this.IsFeatureUsageSuppressed() )
        {
            UsedFeatures.Set.AddIfAbsent( "ManagedResourceIntroductionAspect" );
        }
    }

 
    protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
    {
        return new ManagedResourceWeaverInstance( this, aspectInstanceInfo );
    }

    private sealed class ManagedResourceWeaverInstance : PostSharp.Sdk.AspectWeaver.AspectWeavers.AssemblyLevelAspectWeaverInstance
    {
        public ManagedResourceWeaverInstance( PostSharp.Sdk.AspectWeaver.AspectWeavers.AssemblyLevelAspectWeaver aspectWeaver,
                                                                                     AspectInstanceInfo aspectInstanceInfo )
            : base( aspectWeaver, aspectInstanceInfo )
        {
        }

        public override void ProvideAspectTransformations( AspectWeaverTransformationAdder transformationAdder )
        {
            // Implement later casts the target element to AssemblyManifestDeclaration, so the
            // target registered here must be the assembly manifest.
            transformationAdder.Add( this.TargetElement, new ManagedResourceTransformationInstance( ((ManagedResourceIntroductionWeaver) this.AspectWeaver).resourceStructuralTransformation, this ) );
        }
    }

    private sealed class ManagedResourceTransformation: StructuralTransformation
    {
        public ManagedResourceTransformation( AspectWeaver aspectWeaver ) : base( aspectWeaver ) {}

        public override string GetDisplayName( MethodSemantics semantic )
        {
            return "Introducing a Managed Resource" ;
        }
    }
    
    private sealed class ManagedResourceTransformationInstance : PostSharp.Sdk.AspectWeaver.Transformations.StructuralTransformationInstance
    {
        private readonly string _resourceName;
        private readonly byte[] _resourceData;

        public ManagedResourceTransformationInstance( PostSharp.Sdk.AspectWeaver.Transformations.StructuralTransformation parent,
                                                      AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance )
        {
            // Name and Data are read once, when the transformation instance is built, so Implement
            // and GetDisplayName both use these fixed values.
            this._resourceName = aspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, string>( c => c.Name );
            this._resourceData = aspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, byte[]>( c => c.Data );
        }

        public override void Implement(TransformationContext  transformationContext)
        {
            AssemblyManifestDeclaration manifest = (AssemblyManifestDeclaration) transformationContext.TargetElement;

            // Remove previous resource with the same name.
            foreach ( ManifestResourceDeclaration resource in manifest.Resources.ToArray() )
            {
                // Looping over the array from ToArray rather than the live collection lets Remove
                // change manifest.Resources without disturbing the loop; every entry with an equal
                // name is removed, so at most one resource of this name remains after the Add
                // below.
                if ( resource.Name == this._resourceName )
                {
                    manifest.Resources.Remove( resource );
                }
            }

            // The provider creates a new non-writable MemoryStream over the same byte array on
            // each call, so every reader starts at position 0 and cannot alter the data.
            manifest.Resources.Add( new ManifestResourceDeclaration()
                                    {
                                        Name = this._resourceName,
                                        ContentStreamProvider = () => new MemoryStream( this._resourceData, false )
                                    } );
        }

      
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format("Introducing the managed resource '{0}'.", _resourceName);
        }

    }
}
