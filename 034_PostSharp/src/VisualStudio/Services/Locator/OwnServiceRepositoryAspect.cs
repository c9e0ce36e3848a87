/*
 * Carries a catalogue that maps each type to a list of types from build time to run time. During a
 * PostSharp run, the field initializer takes the build-time repository's catalogue, and the nested
 * serializer stores it with the aspect. When the aspect is loaded, the serializer reads the
 * catalogue back. RuntimeInitialize then publishes the aspect through a static field.
 */
using Microsoft.Build.Construction;
using PostSharp.Aspects;
using PostSharp.Serialization;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Locator
{
    [Serializer(typeof(Serializer))]
    public class OwnServiceRepositoryAspect : TypeLevelAspect
    {
        /// <summary>
        /// Assigned by RuntimeInitialize, so the last aspect to be initialized wins.
        /// </summary>
        internal static OwnServiceRepositoryAspect Instance;

        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                OwnServiceRepositoryAspect serializableObject = (OwnServiceRepositoryAspect)obj;
                initializationArguments.SetValue("Catalogue", serializableObject.Catalogue, "PostSharp.VisualStudio.Services.Locator.OwnServiceRepositoryAspect");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                OwnServiceRepositoryAspect serializableObject = (OwnServiceRepositoryAspect)obj;
                serializableObject.Catalogue = initializationArguments.GetValue<Dictionary<System.Type, List<System.Type>>>("Catalogue", "PostSharp.VisualStudio.Services.Locator.OwnServiceRepositoryAspect");
            }

            public override object CreateInstance(System.Type type, IArgumentsReader constructorArguments)
            {
                // Field initializers still run for this constructor. DeserializeFields then
                // replaces Catalogue with the stored dictionary.
                return new OwnServiceRepositoryAspect((PortableFormatterConstructorContext)null);
            }
        }

        public override void RuntimeInitialize(System.Type type)
        {
            Instance = this;
        }

        /// <summary>
        /// Outside a PostSharp run this starts as null and is filled only by deserialization.
        /// </summary>
        internal Dictionary<System.Type, List<System.Type>> Catalogue = PostSharp.Extensibility.PostSharpEnvironment.IsPostSharpRunning ? OwnServiceRepository.BuildTimeInstance.Catalogue : null;

        public OwnServiceRepositoryAspect()
        {
        }

        protected OwnServiceRepositoryAspect(PortableFormatterConstructorContext context)
        {
        }
    }
}
