/*
 * Models the serialized form of a null reference, whose only valid value is null. Conversions to
 * and from runtime values yield null, and the default value wraps null. Writing emits the Class
 * element tag followed by four zero bytes, and loading emits ldnull. Instances are created per
 * module through GetInstance, and Equals compares them by module.
 */
using System;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.SerializationTypes;

internal sealed class NullReferenceSerializationType : SerializationType
{
    /// <summary>
    /// The constructor is private, so instances come only from GetInstance.
    /// </summary>
    private NullReferenceSerializationType(ModuleDeclaration module) : base(module)
    {
    }

    internal override object ToRuntimeValue(object value, SerializedValueBindingOptions bindingOptions)
    {
        return null;
    }

    internal override object FromRuntimeValueImpl(object value)
    {
        return null;
    }

    public override SerializedValue GetDefaultSerializedValue()
    {
        // Null is the only valid value, so it is also the default.
        return new SerializedValue(this, null);
    }

    internal override void WriteILValue(object value, ILWriter writer, WriteSerializedValueMode mode)
    {
        throw new NotSupportedException();
    }

    internal override void WriteILType(ILWriter writer)
    {
        throw new NotSupportedException();
    }

    internal override void EmitLoadValue(object value, BaseInstructionWriter writer)
    {
        // ldnull pushes a null object reference, which is the only value this type can hold.
        writer.EmitInstruction(OpCodeNumber.Ldnull);
    }

    public override ITypeSignature TypeSignature => throw new NotSupportedException();

    public override void ValidateValue(object value)
    {
        if (value != null)
            throw new ArgumentException("The value must be null.");
    }

    public override void ValidateRuntimeValue(object value)
    {
        if (value != null)
            throw new ArgumentException("The value must be null.");
    }

    internal override object ReadValue(ref BufferReader buffer)
    {
        throw new NotImplementedException();
    }

    internal override void WriteType(BufferWriter writer, ReflectionNameOptions options)
    {
        // A null is tagged as a Class element, which is the same tag CorElementType reports.
        writer.WriteByte((byte) CorElementType.Class);
    }

    internal override void WriteValue(object value, BufferWriter writer, MetadataDeclarationMapping mapping)
    {
        // Four zero bytes are written whatever value is passed in.
        writer.WriteInt32(0);
    }

    internal override CorElementType CorElementType => CorElementType.Class;

    internal override bool TryParseValue(string str, out object value)
    {
        throw new NotImplementedException();
    }

    public override SerializationType Translate(ModuleDeclaration module)
    {
        // Translation builds a fresh instance bound to the target module.
        return GetInstance(module);
    }

    public override int GetCanonicalHashCode()
    {
        // Every instance shares this constant hash, and Equals separates them by module.
        return 0x5F;
    }

    internal override bool Equals(SerializationType other)
    {
        return other is NullReferenceSerializationType && other.Module == this.Module;
    }

    internal override bool AreValuesEqual(object value1, object value2)
    {
        // Reference equality is enough because null is the only valid value.
        return value1 == value2;
    }

    internal override int GetValueHashCode(object value)
    {
        if (value == null)
            return 0;

        // Any non-null value is rejected, as in ValidateValue.
        throw new ArgumentOutOfRangeException("value");
    }

    public static NullReferenceSerializationType GetInstance(ModuleDeclaration moduleDeclaration)
    {
        // Each call returns a new object, so two instances for one module are distinct references
        // that Equals still treats as equal.
        return new NullReferenceSerializationType(moduleDeclaration);
    }
}
