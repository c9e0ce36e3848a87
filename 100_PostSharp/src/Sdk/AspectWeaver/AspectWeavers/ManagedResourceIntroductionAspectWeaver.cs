/*
 * Introduces a managed resource into the target assembly's manifest. The weaver holds one
 * structural transformation that all its instances share. Each target's instance registers a
 * transformation instance, which reads the resource name and a data provider from
 * ManagedResourceIntroductionAspectConfiguration. When implemented, it removes any existing
 * resource with that name, calls the provider, and adds the returned bytes as a new resource
 * unless they are null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Utilities;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    internal sealed class ManagedResourceIntroductionAspectWeaver : AssemblyLevelAspectWeaver
    {
        private readonly ManagedResourceIntroductionTransformation transformation;

        /// <summary>
        /// No configuration attribute is passed to the base, because the name and data come from
        /// the configuration object read by each transformation instance.
        /// </summary>
        public ManagedResourceIntroductionAspectWeaver()
            : base(null)
        {
            // Created once per weaver and reused by every transformation instance its aspect
            // instances register.
            this.transformation = new ManagedResourceIntroductionTransformation(this);

            this.RequiresRuntimeInstance = false;
            this.RequiresRuntimeReflectionObject = false;

            // The feature name is recorded in usage metrics only when
            // ImplementationMetricsDisabled is false.
            if (!this.ImplementationMetricsDisabled)
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent("ManagedResourceIntroductionAspect");
            }
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
        {
            return new ManagedResourceIntroductionAspectWeaverInstance(this, aspectInstanceInfo);
        }

        
        sealed class ManagedResourceIntroductionAspectWeaverInstance : AssemblyLevelAspectWeaverInstance
        {
            

            public ManagedResourceIntroductionAspectWeaverInstance(AssemblyLevelAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo) 
                : base(aspectWeaver, aspectInstanceInfo)
            {
                
            }

            public override void ProvideAspectTransformations(AspectWeaverTransformationAdder adder)
            {
                // Pairs the weaver's shared transformation with this instance. The cast is needed
                // because AspectWeaver is typed as the base weaver, while the transformation field
                // lives on this outer class.
                adder.Add(this.TargetElement,
                    new ManagedResourceIntroductionTransformationInstance(
                        ((ManagedResourceIntroductionAspectWeaver)this.AspectWeaver).transformation, this)
                    );
            }
        }

        private sealed class ManagedResourceIntroductionTransformation : StructuralTransformation
        {
            public ManagedResourceIntroductionTransformation(AspectWeaver aspectWeaver) : base(aspectWeaver)
            {
            }

            public override string GetDisplayName(MethodSemantics semantic)
            {
                // Describes the shared transformation in general terms; each instance gives its
                // own message naming the resource.
                return "Introducing a Managed Resource";
            }
        }

        private sealed class ManagedResourceIntroductionTransformationInstance : StructuralTransformationInstance
        {
            private readonly string resourceName;
            private readonly Func<byte[]> dataProvider;

            public ManagedResourceIntroductionTransformationInstance(StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance) : base(parent, aspectWeaverInstance)
            {
                // Both values are read once, when the transformation instance is created, and kept
                // for Implement and GetDisplayName.
                this.resourceName = this.AspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, string>(
                    configuration => configuration.Name);
                this.dataProvider = this.AspectWeaverInstance.GetConfigurationObject<ManagedResourceIntroductionAspectConfiguration, Func<byte[]>>(
                    configuration => configuration.DataProvider);
            }

            public override void Implement(TransformationContext context)
            {
                // The transformation is registered on the assembly-level target element and
                // expects an AssemblyManifestDeclaration here. Any other element type fails the
                // cast.
                var assemblyManifest = (AssemblyManifestDeclaration) context.TargetElement;

                // Loops over an array copy, so removing entries does not change the collection
                // being enumerated. Every resource whose name is exactly equal (case-sensitive) is
                // removed, not just the first.
                foreach (var resource in assemblyManifest.Resources.ToArray())
                {
                    if (resource.Name == this.resourceName)
                    {
                        assemblyManifest.Resources.Remove( resource );
                    }
                }

                // The provider is called once per Implement. Example: if the manifest already has
                // "Strings" and the provider returns null, "Strings" is removed and nothing is
                // added. If it returns 3 bytes, the old entry is replaced by a 3-byte resource.
                byte[] data = dataProvider();

                if (data != null)
                {
                    assemblyManifest.Resources.Add(new ManifestResourceDeclaration()
                                                   {
                                                       Name = resourceName,
                                                       ContentStreamProvider = ()=>new MemoryStream(data,false)
                                                   });    
                }
                
            }

            public override string GetDisplayName(MethodSemantics semantic)
            {
                // Formatted with the invariant culture, so the message does not depend on the
                // build machine's locale.
                return string.Format(CultureInfo.InvariantCulture, "Introducing the managed resource '{0}'.",
                                     this.resourceName);

            }

        }

    }
}
