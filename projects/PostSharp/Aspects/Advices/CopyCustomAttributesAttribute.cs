using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// What the weaver does when it copies a custom attribute onto an element that already has one of the same type.
    /// </summary>
    public enum CustomAttributeOverrideAction
    {
        Default,
        Fail = Default,
        Warn,
        Ignore,
        Skip = Ignore,
        DoNothing = Ignore,
        Add,
        MergeAddProperty,
        AddProperties = MergeAddProperty,
        MergeReplaceProperty,
        UpdateProperties = MergeReplaceProperty
    }

    /// <summary>
    /// On an introduced member: the weaver copies the custom attributes of type <see cref="AttributeType"/> of the
    /// aspect member onto the introduced one.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = true, Inherited = true )]
    public sealed class CopyCustomAttributesAttribute : Advice
    {
        public CopyCustomAttributesAttribute( Type attributeType )
        {
            this.AttributeType = attributeType;
        }

        public Type AttributeType { get; }

        public CustomAttributeOverrideAction OverrideAction { get; set; }
    }
}
