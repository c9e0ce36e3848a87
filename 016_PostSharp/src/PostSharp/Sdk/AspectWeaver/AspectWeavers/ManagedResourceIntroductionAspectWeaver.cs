/*
 * Adds a managed resource to the assembly manifest. The weaver holds one shared structural
 * transformation. Each aspect instance adds a transformation instance that reads the resource name
 * and bytes from the aspect's ManagedResourceIntroductionAspectConfiguration. When implemented,
 * that instance appends a manifest resource whose content stream reads those bytes. No runtime
 * aspect instance is requested.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using System.IO;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Assembly-level aspect weaver that introduces a managed resource.
    /// </summary>
    internal sealed class ManagedResourceIntroductionAspectWeaver : AssemblyLevelAspectWeaver
    {
        /// <summary>
        /// Shared by every aspect instance of this weaver. ProvideAspectTransformations reaches it
        /// by casting AspectWeaver back to this class.
        /// </summary>
        private readonly ManagedResourceIntroductionTransformation transformation;

        /// <summary>
        /// Initializes a new <see cref="ManagedResourceIntroductionAspectWeaver"/>.
        /// </summary>
        public ManagedResourceIntroductionAspectWeaver()
            : base(null)
        {
            // The transformation is created in the constructor, so it exists before any aspect
            // instance asks for it.
            this.transformation = new ManagedResourceIntroductionTransformation(this);
            // The aspect only changes assembly metadata, so no runtime instance of it is
            // requested.
            this.RequiresRuntimeInstance = false;
        }
        
        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new ManagedResourceIntroductionAspectWeaverInstance(this, aspectInstanceInfo);
        }

        private sealed class ManagedResourceIntroductionAspectWeaverInstance : AssemblyLevelAspectWeaverInstance
        {

            public ManagedResourceIntroductionAspectWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo)
                : base(aspectWeaver, aspectInstanceInfo)
            {

            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Targets the aspect instance's own element. Implement later casts that element to
                // an assembly manifest.
                adder.Add( this.TargetElement,
                        new ManagedResourceIntroductionTransformationInstance(
                            ((ManagedResourceIntroductionAspectWeaver)this.AspectWeaver).transformation,
                            this) );
            }
        }

        private sealed class ManagedResourceIntroductionTransformation : StructuralTransformation
        {
            public ManagedResourceIntroductionTransformation(AspectWeaver aspectWeaver)
                : base(aspectWeaver)
            {

            }

            public override string GetDisplayName(MethodSemantics semantic)
            {
                return "Introducing a Managed Resource";
            }
        }

        private sealed class ManagedResourceIntroductionTransformationInstance : StructuralTransformationInstance
        {
            private readonly string resourceName;
            private readonly byte[] data;

            public ManagedResourceIntroductionTransformationInstance(StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                : base( parent, aspectWeaverInstance )
            {
                // Name and data are read once, when the instance is created, from the aspect's
                // configuration object. Later configuration changes are not seen.
                this.resourceName = this.AspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, string>(
                    c => c.Name);

                this.data = this.AspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, byte[]>(
                    c => c.Data);
            }

            /// <summary>
            /// The cast requires the target to be the assembly manifest. Each call of the content
            /// provider builds a new MemoryStream over the same array, so every reader starts at
            /// position zero. The stream is created with writable set to false, so writes through
            /// it throw instead of altering the bytes.
            /// </summary>
            public override void Implement(TransformationContext context)
            {
                AssemblyManifestDeclaration assemblyManifestDeclaration = (AssemblyManifestDeclaration) context.TargetElement;
                ManifestResourceDeclaration manifestResourceDeclaration = new ManifestResourceDeclaration();
                manifestResourceDeclaration.Name = this.resourceName;
                manifestResourceDeclaration.ContentStreamProvider = () => new MemoryStream(this.data, false);

                assemblyManifestDeclaration.Resources.Add( manifestResourceDeclaration );
            }

            public override string GetDisplayName(MethodSemantics semantic)
            {
                // Names the specific resource being introduced, unlike the parent transformation's
                // generic text.
                return string.Format( "Introducing the managed resource '{0}'.", resourceName );
            }
        }
    }
}
