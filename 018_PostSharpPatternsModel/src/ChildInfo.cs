/*
 * Describes one child location by name, type and relationship, and a custom serializer writes and
 * reads its four public properties by key. The field-based constructors take the name and type
 * from the field. They record the field's declaration identifier only while PostSharp is running.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System.Reflection;

namespace PostSharp.Patterns.Model
{
    [Serializer(typeof(Serializer))]
    public sealed class ChildInfo
    {
        /// <summary>
        /// This flag is neither written by the serializer nor set by the context constructor, so a
        /// deserialized instance always reports false.
        /// </summary>
        [PNonSerialized]
        private readonly bool buildTimeVerificationDisabled;

        internal ChildInfo(FieldInfo field, RelationshipInfo relationshipInfo, bool buildTimeValidationDisabled) : this(field.Name, field.FieldType, relationshipInfo)
        {
            // Outside a PostSharp run, DeclarationIdentifier keeps its default value.
            if (PostSharpEnvironment.IsPostSharpRunning)
            {
                this.DeclarationIdentifier = DeclarationIdentifier.GetDeclarationIdentifier(field);
            }
            this.buildTimeVerificationDisabled = buildTimeValidationDisabled;
        }

        public ChildInfo(FieldInfo field, RelationshipInfo relationshipInfo) : this(field, relationshipInfo, false)
        {
        }

        public ChildInfo(string locationName, System.Type locationType, RelationshipInfo relationshipInfo)
        {
            // Name and type are required: a null for either throws ArgumentNullException before
            // anything is stored, whereas the relationship info is accepted as given.
            if (locationName == null)
            {
                throw new System.ArgumentNullException("locationName");
            }
            if (locationType == null)
            {
                throw new System.ArgumentNullException("locationType");
            }
            this.LocationName = locationName;
            this.LocationType = locationType;
            this.RelationshipInfo = relationshipInfo;
        }
        public DeclarationIdentifier DeclarationIdentifier { get; private set; }

        public string LocationName { get; private set; }

        public System.Type LocationType { get; private set; }

        public RelationshipInfo RelationshipInfo { get; private set; }

        public bool BuildTimeVerificationDisabled
        {
            get
            {
                return this.buildTimeVerificationDisabled;
            }
        }

        /// <summary>
        /// Empty constructor used by CreateInstance. The properties are filled afterward by
        /// DeserializeFields, so they stay unset until that call.
        /// </summary>
        protected ChildInfo(PortableFormatterConstructorContext context)
        {
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                ChildInfo childInfo = (ChildInfo)obj;
                // Each key and the type-name scope must match the ones read back in
                // DeserializeFields. Changing one side alone loses that value when loading.
                initializationArguments.SetValue("<DeclarationIdentifier>k__BackingField", childInfo.DeclarationIdentifier, "PostSharp.Patterns.Model.ChildInfo");
                initializationArguments.SetValue("<LocationName>k__BackingField", childInfo.LocationName, "PostSharp.Patterns.Model.ChildInfo");
                initializationArguments.SetValue("<LocationType>k__BackingField", childInfo.LocationType, "PostSharp.Patterns.Model.ChildInfo");
                initializationArguments.SetValue("<RelationshipInfo>k__BackingField", childInfo.RelationshipInfo, "PostSharp.Patterns.Model.ChildInfo");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                ChildInfo childInfo = (ChildInfo)obj;
                childInfo.DeclarationIdentifier = initializationArguments.GetValue<PostSharp.Reflection.DeclarationIdentifier>("<DeclarationIdentifier>k__BackingField", "PostSharp.Patterns.Model.ChildInfo");
                childInfo.LocationName = initializationArguments.GetValue<string>("<LocationName>k__BackingField", "PostSharp.Patterns.Model.ChildInfo");
                childInfo.LocationType = initializationArguments.GetValue<System.Type>("<LocationType>k__BackingField", "PostSharp.Patterns.Model.ChildInfo");
                childInfo.RelationshipInfo = initializationArguments.GetValue<RelationshipInfo>("<RelationshipInfo>k__BackingField", "PostSharp.Patterns.Model.ChildInfo");
            }

            public override object CreateInstance(System.Type type, IArgumentsReader constructorArguments)
            {
                // The null argument selects the protected context constructor, which is the only
                // one-argument constructor, so the name and type null checks do not run before the
                // fields are restored.
                return new ChildInfo(null);
            }
        }
    }
}
