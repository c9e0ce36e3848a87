#pragma warning disable 618
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeModel.MetadataBuilders;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectInfrastructure
{
  /// <summary>
  /// Implementation of a <see cref="MethodMapping"/> that produces a method directly on the target type.
  /// </summary>
  public class CanonicalMethodMapping : MethodMapping
  {
    private class CanonicalWriter : MethodMappingWriter
    {
      private readonly CanonicalMethodMapping mapping;

      public CanonicalWriter(CanonicalMethodMapping parent)
        : base(parent)
      {
        this.mapping = parent;
      }

      public override void EmitLoadInstance(bool controlTransfer, InstructionWriter writer)
      {
        if (!this.mapping.prototypeMethodDef.IsStatic)
        {
          // For reference types, we need only Ldarg0.

          writer.EmitInstruction(OpCodeNumber.Ldarg_0);

          if (this.mapping.IsValueType && !controlTransfer)
          {
            // For value type, we need to unbox.
            writer.EmitInstructionLoadIndirect(this.mapping.valueType);
            writer.EmitConvertToObject(this.mapping.valueType);
          }
        }
        else
        {
          writer.EmitInstruction(OpCodeNumber.Ldnull);
        }
      }

      public override void EmitStoreInstance(bool controlTransfer, InstructionWriter writer, Action<InstructionWriter> pushValue)
      {
        if (this.mapping.prototypeMethodDef.IsStatic || !this.mapping.IsValueType)
          return;

        writer.EmitInstruction(OpCodeNumber.Ldarg_0);
        pushValue(writer);
        if (controlTransfer)
          writer.EmitInstructionType(OpCodeNumber.Unbox, this.mapping.valueType);
        writer.EmitInstructionType(OpCodeNumber.Cpobj, this.mapping.valueType);

      }

      [Obsolete]
      public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem contextItem, InstructionWriter writer, ref LocalVariableSymbol localVariable, out bool hasStored)
      {
        throw new InvalidOperationException();
      }

      public override void EmitLoadArgument(int parameterIndex, InstructionWriter writer)
      {
        // Because we insert a 'this' argument, we have to shift the index
        // unless the target method is static.
        writer.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)(parameterIndex + this.mapping.indexOffset));
        ITypeSignature type = this.MethodMapping.MethodSignature.GetParameterType(parameterIndex);
        if (type.BelongsToClassification(TypeClassifications.ManagedPointer))
        {
          writer.EmitInstructionLoadIndirect(type.GetNakedType(TypeNakingOptions.IgnoreManagedPointers));
        }
      }

      public override bool CanLoadArgumentAddress
      {
        get { return true; }
      }

      public override void EmitLoadArgumentAddress(int parameterIndex, InstructionWriter writer)
      {
        ITypeSignature type = this.MethodMapping.MethodSignature.GetParameterType(parameterIndex);
        if (type.BelongsToClassification(TypeClassifications.ManagedPointer))
        {
          writer.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)(parameterIndex + this.mapping.indexOffset));
        }
        else
        {
          writer.EmitInstructionInt16(OpCodeNumber.Ldarga, (short)(parameterIndex + this.mapping.indexOffset));
        }
      }

      public override void EmitStoreByRefArgument(int parameterIndex, Action<InstructionWriter> pushValue, InstructionWriter writer)
      {
        writer.EmitInstructionInt16(OpCodeNumber.Ldarg, (short)(parameterIndex + this.mapping.indexOffset));
        pushValue(writer);
        writer.EmitInstructionStoreIndirect(
          this.MethodMapping.MethodSignature.GetParameterType(parameterIndex).GetNakedType(
            TypeNakingOptions.IgnoreManagedPointers));
      }

    }

    #region Fields
    private readonly int indexOffset;
    private readonly MethodDefDeclaration prototypeMethodDef;
    private readonly IMethodSignature methodSignature;
    private readonly GenericMap mapping;
    private readonly ITypeSignature referenceType;
    private readonly ITypeSignature valueType;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new <see cref="CanonicalMethodMapping"/>.
    /// </summary>
    /// <param name="task">Task creating the method mapping.</param>
    /// <param name="method">Method to be mapped.</param>
    /// <param name="genericMap">Map of generic parameters.</param>
    public CanonicalMethodMapping(AspectInfrastructureTask task, IMethod method,
      GenericMap genericMap)
      : this(task, method.DeclaringType, method, genericMap,
             method.GetMethodDefinition())
    {
    }

    /// <summary>
    /// Initializes a new <see cref="CanonicalMethodMapping"/>.
    /// </summary>
    /// <param name="task">Task creating the method mapping.</param>
    /// <param name="methodSignature">Method signature.</param>
    /// <param name="genericMap">Map of generic parameters.</param>
    /// <param name="prototypeMethodDef">Method definition.</param>
    /// <param name="declaringType">Type declaring the method.</param>
    public CanonicalMethodMapping(AspectInfrastructureTask task, ITypeSignature declaringType,
      IMethodSignature methodSignature,
      GenericMap genericMap,
      MethodDefDeclaration prototypeMethodDef)
      : base(task, new MethodMappingInformation(prototypeMethodDef))
    {
      this.indexOffset = prototypeMethodDef.IsStatic ? 0 : 1;
      this.methodSignature = methodSignature;
      this.prototypeMethodDef = prototypeMethodDef;
      this.mapping = genericMap;



      // Compute emited method signature

      if (!prototypeMethodDef.IsStatic)
      {
        // If the instance method belongs to a reference type for the instance,
        // we keep the original type.
        this.referenceType = declaringType;

        // If the instance method belongs to a value type,
        // we byref-ify the first parameter.
        if (this.referenceType.BelongsToClassification(TypeClassifications.ValueType))
        {
          this.valueType = this.referenceType;
          this.referenceType = new PointerTypeSignature(this.referenceType, true);
        }
      }
    }
    #endregion

    /// <summary>
    /// Gets a <see cref="GenericMap"/> describing the translation from the generic parameters of the
    /// generic method handled by the current <see cref="MethodMapping"/>.
    /// </summary>
    public override GenericMap GenericMap
    {
      get { return this.mapping; }
    }

    /// <summary>
    /// Gets the <see cref="IMethodSignature"/> that uses the generic parameters of the target type.
    /// </summary>
    public override IMethodSignature MethodSignature
    {
      get { return this.methodSignature; }
    }

    /// <summary>
    /// Gets the <see cref="ITypeSignature"/> of the reference instance parameter.
    /// </summary>
    public override ITypeSignature InstanceType
    {
      get { return this.referenceType; }
    }

    /// <summary>
    /// Gets a Boolean value indicating whether the current <see cref="MethodMapping"/> handles an instance method 
    /// declared on a value type.
    /// </summary>
    public override bool IsValueType
    {
      get { return this.valueType != null; }
    }

    /// <summary>
    /// Gets the <see cref="ITypeSignature"/> of the value instance parameter.
    /// </summary>
    public override ITypeSignature InstanceValueType
    {
      get { return this.valueType; }
    }

    /// <summary>
    /// Creates a <see cref="MethodMappingWriter"/>.
    /// </summary>
    /// <returns>An instance of the <see cref="MethodMappingWriter"/>.</returns>
    public override MethodMappingWriter CreateWriter()
    {
      return new CanonicalWriter(this);
    }
  }
}
