using System;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.MetadataBuilders;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Dependencies;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
#pragma warning disable 618

  /// <summary>
  /// Method mapping determins how a particular method body is mapped to a .NET method.
  /// </summary>
  public abstract class MethodMapping : ILocalStorageProvider
  {
    #region Fields
    private MethodMappingInformation methodMappingInformation;
    private AspectInfrastructureTask task;
    #endregion

    /// <summary>
    /// Initializes a new <see cref="MethodMapping"/>.
    /// </summary>
    /// <param name="aspectInfrastructureTask">The infrastructure task instantiating the method mapping.</param>
    /// <param name="methodMappingInformation">The <see cref="MethodMappingInformation"/> describing the method mapping.</param>
    protected MethodMapping(AspectInfrastructureTask aspectInfrastructureTask,
                            MethodMappingInformation methodMappingInformation)
    {
      this.Task = aspectInfrastructureTask;
      this.MethodMappingInformation = methodMappingInformation;
      this.AvailableContextItems = new Set<MethodMappingContextItem>();
    }

    /// <summary>
    /// Gets or sets the <see cref="MethodMappingInformation"/> describing the method mapping.
    /// </summary>
    /// <value>
    /// A <see cref="MethodMappingInformation"/> describing the method mapping.
    /// </value>
    public MethodMappingInformation MethodMappingInformation
    {
      get { return this.methodMappingInformation; }
      private set { this.methodMappingInformation = value; }
    }

    /// <summary>
    /// Gets or sets the <see cref="AspectInfrastructureTask"/> instantiating the current <see cref="MethodMapping"/>.
    /// </summary>
    /// <value>
    /// An <see cref="AspectInfrastructureTask"/>.
    /// </value>
    public AspectInfrastructureTask Task
    {
      get { return this.task; }
      private set { this.task = value; }
    }

    /// <summary>
    /// Creates a <see cref="ILocalStorage"/> instance, delegating to the local variable table of the target 
    /// method body (<see cref="CilInstructionBlock.DefineLocalVariable"/>).
    /// </summary>
    /// <param name="type">Type of the local variable.</param>
    /// <param name="instructionBlock">Instruction block in which the local variable is defined.</param>
    /// <param name="name">Name of the local variable without 'param_' or any other debugger-specific prefix.</param>
    /// <param name="longLived">Specifies whether the variable should be long lived.</param>
    /// <returns>
    /// A <see cref="ILocalStorage"/> instance.
    /// </returns>
    public virtual ILocalStorage DefineLocalStorage(
      ITypeSignature type,
      InstructionBlock instructionBlock,
      string name = null,
      bool longLived = true
      )
    {
      return new LocalVariableStorage(
        instructionBlock.DefineLocalVariable(type,
          // ReSharper disable once RedundantArgumentName
          name: DebuggerSpecialNames.GetVariableSpecialName(name, DebuggerSpecialVariableKind.ShortLived)));
    }

    /// <summary>
    /// Gets the <see cref="ModuleDeclaration"/> to which the current <see cref="MethodMapping"/>'s owner task belongs.
    /// </summary>
    public ModuleDeclaration Module
    {
      get { return this.Task.Project.Module; }
    }

    /// <summary>
    /// Gets the list of <see cref="MethodMappingContextItem"/> instances that are available within
    /// the scope of the method mapping.
    /// </summary>
    /// <value>
    /// A collection of <see cref="MethodMappingContextItem"/>.
    /// </value>
    public Set<MethodMappingContextItem> AvailableContextItems { get; private set; }

    /// <summary>
    /// Gets the definition of the type in which the methods managed by the current <see cref="MethodMapping"/> are declared.
    /// </summary>
    /// <returns>
    /// A <see cref="TypeDefDeclaration"/> describing the instance type.
    /// </returns>
    public TypeDefDeclaration GetInstanceTypeDefinition()
    {
      var instanceValueType = this.InstanceValueType;
      if (instanceValueType != null)
        return instanceValueType.GetTypeDefinition();
      else
        return this.InstanceType.GetTypeDefinition();
    }

    #region Abstract
    /// <summary>
    /// Creates a <see cref="MethodMappingWriter"/> instance 
    /// used to generate various IL instructions for the current method mapping.
    /// </summary>
    /// <returns>A <see cref="MethodMappingWriter"/>.</returns>
    public abstract MethodMappingWriter CreateWriter();

    /// <summary>
    /// Gets a <see cref="GenericMap"/> describing the translation from the generic parameters of the
    /// generic method handled by the current <see cref="MethodMapping"/>.
    /// </summary>
    public abstract GenericMap GenericMap { get; }

    /// <summary>
    /// Gets the <see cref="IMethodSignature"/> that uses the generic parameters of the target type.
    /// </summary>
    public abstract IMethodSignature MethodSignature { get; }

    /// <summary>
    /// Gets the <see cref="ITypeSignature"/> of the reference instance parameter.
    /// </summary>
    public abstract ITypeSignature InstanceType { get; }

    /// <summary>
    /// Gets a Boolean value indicating whether the current <see cref="MethodMapping"/> handles an instance method 
    /// declared on a value type.
    /// </summary>
    public abstract bool IsValueType { get; }

    /// <summary>
    /// Gets the <see cref="ITypeSignature"/> of the value instance parameter.
    /// </summary>
    public abstract ITypeSignature InstanceValueType { get; }
    #endregion
  }
}
