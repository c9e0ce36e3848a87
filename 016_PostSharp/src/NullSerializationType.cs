/*
 * Models a serialization type whose only legal value is null. Binding and unbinding yield null,
 * loading emits `ldnull`, and validation rejects any non-null value. Writing or reading a
 * description, and asking for a type signature, throw `NotSupportedException`.
 */
using System;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

internal sealed class NullSerializationType : SerializationType
{
    private NullSerializationType(ModuleDeclaration module)
        : base(module)
    {
    }

    internal override object BindValue(object value, SerializedValueBindingOptions options)
    {
        return null;
    }

    internal override object UnbindValue(object value)
    {
        return null;
    }

    public override SerializedValue GetDefaultSerializedValue()
    {
        return new SerializedValue(this, null);
    }

    internal override void WriteValue(object value, DescriptionWriter writer, SerializationContext context)
    {
        throw new NotSupportedException();
    }

    internal override void ReadValue(DescriptionWriter writer)
    {
        throw new NotSupportedException();
    }

    internal override void EmitLoadValue(object value, BaseInstructionWriter writer)
    {
        // The value argument is ignored, because null is the only value this type can hold.
        writer.EmitInstruction(OpCodeNumber.Ldnull);
    }

    public override ITypeSignature TypeSignature
    {
        get { throw new NotSupportedException(); }
    }

    public override void ValidateValue(object value)
    {
        // Rejects every non-null value, so callers find out early that only null is accepted.
        if (value != null)
            throw new ArgumentException("The value must be null.");
    }

    public override void ValidateRuntimeValue(object value)
    {
        if (value != null)
            throw new ArgumentException("The value must be null.");
    }

    internal override void WriteReflectionName(BufferWriter writer, ReflectionNameOptions options)
    {
        writer.WriteByte(18);
    }

    internal override void WriteSerializedValue(object value, BufferWriter writer)
    {
        // Writes a fixed zero `Int32` and ignores the value argument.
        writer.WriteInt32(0);
    }

    internal override SerializationCode GetSerializationCode()
    {
        return SerializationCode.Null;
    }

    public override int GetCanonicalHashCode()
    {
        // The hash is constant, so all instances hash alike, which stays consistent with
        // `IsEquivalentType` even though that method also compares modules.
        return 95;
    }

    internal override bool IsEquivalentType(SerializationType type)
    {
        // Two null types from different modules are not equivalent.
        return type is NullSerializationType && type.Module == this.Module;
    }

    internal override bool AreValuesEqual(object left, object right)
    {
        return left == right;
    }

    internal override int GetValueHashCode(object value)
    {
        // Only null can be hashed; any other value throws, matching the rule enforced by
        // `ValidateValue`.
        if (value == null)
            return 0;
        else
            throw new ArgumentOutOfRangeException("value");
    }


    /// <summary>
    /// The constructor is private, so this factory is the only way to get an instance.
    /// </summary>
    public static NullSerializationType Create(ModuleDeclaration module)
    {
        return new NullSerializationType(module);
    }
}
