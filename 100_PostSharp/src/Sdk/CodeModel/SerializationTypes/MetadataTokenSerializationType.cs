/*
 * Treats metadata declarations as serialized values stored as 32-bit metadata tokens. Writing
 * takes each declaration's token, passes it through a declaration mapping when one is given, and
 * writes zero for null. Reading turns four bytes back into a token and looks up the declaration in
 * this module's tables. The type tag is the unsigned 32-bit intrinsic element type. Equality and
 * hashing compare declarations by token and instances of this type by their owning module.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.SerializationTypes;

internal sealed class MetadataTokenSerializationType : SerializationType
{
    internal MetadataTokenSerializationType(ModuleDeclaration module) : base(module)
    {
    }

    internal override object ToRuntimeValue(object value, SerializedValueBindingOptions bindingOptions)
    {
        throw new NotImplementedException();
    }

    internal override object FromRuntimeValueImpl(object value)
    {
        throw new NotImplementedException();
    }

    public override SerializedValue GetDefaultSerializedValue()
    {
        throw new NotImplementedException();
    }

    internal override void WriteILValue(object value, ILWriter writer, WriteSerializedValueMode mode)
    {
        throw new NotImplementedException();
    }

    internal override void WriteILType(ILWriter writer)
    {
        throw new NotImplementedException();
    }

    internal override void EmitLoadValue(object value, BaseInstructionWriter writer)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The signature is the module's cached UInt32 intrinsic, matching the four bytes a token takes
    /// on disk.
    /// </summary>
    public override ITypeSignature TypeSignature => this.Module.Cache.GetIntrinsic(IntrinsicType.UInt32);

    public override void ValidateValue(object value)
    {
        // The writing methods cast values to IMetadataDeclaration to reach their token. The `is`
        // test is also false for null, so null fails validation here even though WriteValue
        // accepts it.
        if (!(value is IMetadataDeclaration))
        {
            throw new ArgumentOutOfRangeException("value");
        }
    }

    public override void ValidateRuntimeValue(object value)
    {
        throw new NotImplementedException();
    }

    internal override object ReadValue(ref BufferReader buffer)
    {
        // The token is resolved through this type's own module, so bytes read with an instance
        // bound to another module resolve against that module's tables.
        MetadataToken token = new MetadataToken(buffer.ReadUInt32());
        return this.Module.Tables.GetDeclaration(token);
    }

    internal override void WriteType(BufferWriter writer, ReflectionNameOptions options)
    {
        writer.WriteByte((byte) IntrinsicTypeSignature.MapIntrinsicTypeToCorElementType(IntrinsicType.UInt32));
    }

    internal override void WriteValue(object value, BufferWriter writer, MetadataDeclarationMapping mapping)
    {
        if (value == null)
        {
            // A null declaration is stored as token zero.
            writer.WriteInt32(0);
            return;
        }

        if (mapping != null)
        {
            // With a mapping, the declaration's old token is replaced by its new token, and only
            // the new value reaches the buffer.
            uint newToken = mapping.GetNewTokenFromOldToken(((IMetadataDeclaration) value).MetadataToken).Value;
            writer.WriteInt32((int) newToken);
            return;
        }

        writer.WriteInt32((int) ((IMetadataDeclaration) value).MetadataToken.Value);
    }

    internal override CorElementType CorElementType => CorElementType.Int32;

    internal override bool TryParseValue(string str, out object value)
    {
        throw new NotImplementedException();
    }

    public override SerializationType Translate(ModuleDeclaration module)
    {
        throw new NotImplementedException();
    }

    public override int GetCanonicalHashCode()
    {
        // Every instance returns the same constant, so the hash cannot separate modules; Equals
        // does that.
        return 45;
    }

    internal override bool Equals(SerializationType other)
    {
        MetadataTokenSerializationType o = other as MetadataTokenSerializationType;
        if (null == o) return false;
        // Modules are compared by reference, so two instances are equal only when they belong to
        // the very same ModuleDeclaration object.
        return this.Module == (object) other.Module;
    }

    internal override bool AreValuesEqual(object value1, object value2)
    {
        if (value1 == value2)
            return true;

        if (value1 == null || value2 == null)
            return false;

        return value1.Equals(value2);
    }

    internal override int GetValueHashCode(object value)
    {
        if (value == null)
            return 0;

        // The hash is the token value, so a declaration always hashes to its own token number.
        return (int)((IMetadataDeclaration) value).MetadataToken.Value;
    }

    internal override bool ContainsMetadataTokenValue(object value)
    {
        // Every value of this type is a token, so the answer never depends on the value.
        return true;
    }
}
