/*
 * Rewrites a method body into a fixed layout of instruction blocks, records advice per join-point
 * kind, builds simple constructors and packs a token kind into the top byte of a token type.
 * Restructure drives MethodBodyRestructurer: it swaps in a new root block, reattaches the old root
 * as the principal block and then, by option flags, adds entry, sequence-point, leave and next
 * blocks, keeping them in fields exposed as result properties. InitializeReturnTarget must run
 * before EmitLeaveBlock and RedirectReturns, because both use the return target and variable it
 * sets. RedirectReturns also needs the helper set by InitializeWeavingHelper. AdviceRegistry keeps
 * one advice list per kind in a 44-slot array and prepares its non-null lists when merged.
 */
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Base for restructurers whose result properties stay null, and Success false, until Restructure
/// fills them; subclasses change the layout through the virtual steps.
/// </summary>
internal abstract class MethodBodyRestructurer : PostSharp.Sdk.CodeWeaver.IMethodBodyRestructureResult
{
  protected readonly PostSharp.Sdk.CodeModel.MethodDefDeclaration targetMethod;
  protected readonly PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions restructureOptions;
  private PostSharp.Sdk.CodeModel.InstructionBlock principalBlock, entryBlock, nextBlock;
  private PostSharp.Sdk.CodeModel.InstructionSequence returnBranchTarget;
  private PostSharp.Sdk.CodeModel.LocalVariableSymbol returnValueVariable;
  /// <summary>
  /// Throws ArgumentException for a method without a body; the options are kept so Restructure can
  /// test each flag.
  /// </summary>
  public MethodBodyRestructurer(PostSharp.Sdk.CodeModel.MethodDefDeclaration method, PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions options)
  {
    if (!method.HasBody)
    {
      throw new System.ArgumentException("The method has no body.");
    }
    targetMethod = method;
    restructureOptions = options;
  }

  private WeavingHelperHolder weavingHelperHolder;
  /// <summary>
  /// Set to true only as the last step of Restructure.
  /// </summary>
  private bool success;

  public System.Boolean Success
  {
    get
    {
      return success;
    }
  }
  protected void SetSuccess(bool value)
  {
    success = value;
  }
  public PostSharp.Sdk.CodeModel.InstructionBlock PrincipalBlock
  {
    get
    {
      return principalBlock;
    }
  }
  protected void SetPrincipalBlock(PostSharp.Sdk.CodeModel.InstructionBlock value)
  {
    principalBlock = value;
  }
  public PostSharp.Sdk.CodeModel.InstructionBlock EntryBlock
  {
    get
    {
      return entryBlock;
    }
  }
  protected void SetEntryBlock(PostSharp.Sdk.CodeModel.InstructionBlock value)
  {
    entryBlock = value;
  }
  public PostSharp.Sdk.CodeModel.InstructionBlock NextBlock
  {
    get
    {
      return nextBlock;
    }
  }
  protected void SetNextBlock(PostSharp.Sdk.CodeModel.InstructionBlock value)
  {
    nextBlock = value;
  }
  public PostSharp.Sdk.CodeModel.InstructionSequence ReturnBranchTarget
  {
    get
    {
      return returnBranchTarget;
    }
  }
  protected void SetReturnBranchTarget(PostSharp.Sdk.CodeModel.InstructionSequence value)
  {
    returnBranchTarget = value;
  }
  public PostSharp.Sdk.CodeModel.LocalVariableSymbol ReturnValueVariable
  {
    get
    {
      return returnValueVariable;
    }
  }
  protected void SetReturnValueVariable(PostSharp.Sdk.CodeModel.LocalVariableSymbol value)
  {
    returnValueVariable = value;
  }
  /// <summary>
  /// The helper holder comes from the module's cache, with the factory used to build it when
  /// needed, instead of being created here directly.
  /// </summary>
  protected virtual void InitializeWeavingHelper()
  {
    PostSharp.Sdk.CodeModel.ModuleDeclaration module = targetMethod.Module;
    weavingHelperHolder = module.Cache.GetItem(() => new WeavingHelperHolder(module));
  }
  /// <summary>
  /// Before with a null reference puts the entry block first among the new root's children, ahead
  /// of the principal block that AttachOldRootBlock added.
  /// </summary>
  protected virtual void AddEntryBlock(PostSharp.Sdk.CodeModel.InstructionWriter writer)
  {
    SetEntryBlock(targetMethod.MethodBody.CreateInstructionBlock());
    EntryBlock.Comment = "Entry Block";
    targetMethod.MethodBody.RootInstructionBlock.AddChildBlock(EntryBlock, PostSharp.Sdk.Collections.NodePosition.Before, null);
  }
  protected virtual void PrepareMethodBody(PostSharp.Sdk.CodeModel.MethodBodyDeclaration body)
  {
  }
  /// <summary>
  /// The whole original body becomes the principal block, appended after the new root's existing
  /// children.
  /// </summary>
  protected virtual void AttachOldRootBlock(PostSharp.Sdk.CodeModel.InstructionWriter writer, PostSharp.Sdk.CodeModel.InstructionBlock oldRootBlock)
  {
    SetPrincipalBlock(oldRootBlock);
    targetMethod.MethodBody.RootInstructionBlock.AddChildBlock(PrincipalBlock, PostSharp.Sdk.Collections.NodePosition.After, null);
  }
  /// <summary>
  /// For non-void methods a local with the debugger's return-variable name holds the result, and
  /// InitLocalVariables makes it start zeroed; for void methods ReturnValueVariable stays null,
  /// which tells EmitLeaveBlock and RedirectReturns there is no value to carry. The return target
  /// is created empty here and filled by EmitLeaveBlock.
  /// </summary>
  protected void InitializeReturnTarget()
  {
    PostSharp.Sdk.CodeModel.MethodBodyDeclaration body = targetMethod.MethodBody;
    if (!targetMethod.ReturnParameter.ParameterType.IsIntrinsic(PostSharp.Sdk.CodeModel.IntrinsicType.Void))
    {
      body.InitLocalVariables = true;
      SetReturnValueVariable(body.RootInstructionBlock.DefineLocalVariable(targetMethod.ReturnParameter.ParameterType, PostSharp.Sdk.Utilities.DebuggerSpecialNames.ReturnVariableName(targetMethod.Domain)));
    }
    SetReturnBranchTarget(body.CreateInstructionSequence());
    ReturnBranchTarget.Comment = "Initial Return Branch Target";
  }
  /// <summary>
  /// Builds the single exit point: a block right after PrincipalBlock whose sequence is
  /// ReturnBranchTarget, which loads the return local if any and returns. A null sequence point
  /// becomes Hidden; a given one is copied.
  /// </summary>
  protected void EmitLeaveBlock(PostSharp.Sdk.CodeModel.InstructionWriter writer, PostSharp.Reflection.SymbolSequencePoint sequencePoint)
  {
    PostSharp.Sdk.CodeModel.MethodBodyDeclaration body = targetMethod.MethodBody;
    // By this point Restructure has installed the new root, so this is the new root, not the
    // original body.
    PostSharp.Sdk.CodeModel.InstructionBlock oldRootBlock = body.RootInstructionBlock;
    sequencePoint = sequencePoint != null ? new PostSharp.Reflection.SymbolSequencePoint(sequencePoint) : PostSharp.Reflection.SymbolSequencePoint.Hidden;
    PostSharp.Sdk.CodeModel.InstructionBlock block = body.CreateInstructionBlock();
    block.Comment = "Leave Block";
    oldRootBlock.AddChildBlock(block, PostSharp.Sdk.Collections.NodePosition.After, PrincipalBlock);
    block.AddInstructionSequence(this.ReturnBranchTarget, PostSharp.Sdk.Collections.NodePosition.After, null);
    writer.AttachInstructionSequence(this.ReturnBranchTarget);
    {
      writer.EmitSymbolSequencePoint(sequencePoint);
      if (this.ReturnValueVariable != null)
      {
        writer.EmitInstructionLocalVariable(PostSharp.Sdk.CodeModel.OpCodeNumber.Ldloc, this.ReturnValueVariable);
      }
      writer.EmitInstruction(PostSharp.Sdk.CodeModel.OpCodeNumber.Ret);
    }
    writer.DetachInstructionSequence();
  }
  /// <summary>
  /// The UseLeave flag is passed on as a bool, so the helper is told whether redirected returns
  /// should use leave.
  /// </summary>
  protected void RedirectReturns(PostSharp.Sdk.CodeModel.InstructionWriter writer, PostSharp.Sdk.CodeModel.InstructionReader reader)
  {
    weavingHelperHolder.weavingHelper.RedirectReturnInstructions(reader, writer, PrincipalBlock, ReturnBranchTarget, ReturnValueVariable, (restructureOptions & PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.UseLeave) != 0);
  }
  protected void CreateNextBlock()
  {
    SetNextBlock(PrincipalBlock.Nest());
  }
  /// <summary>
  /// Example with CreateEntryBlock and CreateLeaveBlock on a method that has an entry sequence
  /// point: the principal block P is added first, giving [P]; the entry block goes before it,
  /// giving [E, P]; the sequence-point block goes before that, giving [S, E, P]; the leave block
  /// goes after P, giving [S, E, P, L].
  /// </summary>
  protected void Restructure(PostSharp.Sdk.CodeModel.InstructionWriter writer)
  {
    this.InitializeWeavingHelper();
    PostSharp.Sdk.CodeModel.MethodBodyDeclaration body = targetMethod.MethodBody;
    PrepareMethodBody(body);
    PostSharp.Sdk.CodeModel.InstructionBlock oldRootBlock = body.RootInstructionBlock;
    oldRootBlock.Comment = "Old Root Block";
    // The old root must be detached before the new root is installed so it can be added back as a
    // child block.
    oldRootBlock.Detach();
    PostSharp.Sdk.CodeModel.InstructionBlock newRootBlock = body.CreateInstructionBlock();
    newRootBlock.Comment = "New Root Block";
    body.RootInstructionBlock = newRootBlock;
    AttachOldRootBlock(writer, oldRootBlock);
    if ((restructureOptions & PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.CreateEntryBlock) != 0)
    {
      AddEntryBlock(writer);
    }
    {
      PostSharp.Sdk.CodeModel.InstructionBlock symbolSequencePointSave = this.CreateEntrySequencePointBlock(body, writer);
      if (symbolSequencePointSave != null)
      {
        newRootBlock.AddChildBlock(symbolSequencePointSave, PostSharp.Sdk.Collections.NodePosition.Before, null);
      }
    }
    // The return target is needed by both the leave block and the redirected returns, so it is set
    // up if either flag is set, and one reader serves the redirect.
    if ((restructureOptions & (PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.ChangeReturnInstructions | PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.CreateLeaveBlock)) != 0)
    {
      InitializeReturnTarget();
      using (PostSharp.Sdk.CodeModel.InstructionReader reader = body.CreateInstructionReader())
      {
        if ((restructureOptions & PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.CreateLeaveBlock) != 0)
        {
          PostSharp.Reflection.SymbolSequencePoint firstCulturalHiddenSequencePoint = body.RetrieveFirstCulturalHiddenSequencePoint();
          // The first cultural hidden point is used only when an entry point exists and differs
          // from it; otherwise null is passed and the leave block gets a hidden sequence point.
          PostSharp.Reflection.SymbolSequencePoint leaveSequencePoint = body.GetEntrySequencePoint() != null && !body.GetEntrySequencePoint().Equals(firstCulturalHiddenSequencePoint) ? firstCulturalHiddenSequencePoint : null;
          EmitLeaveBlock(writer, leaveSequencePoint);
        }
        if ((restructureOptions & PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.ChangeReturnInstructions) != 0)
        {
          RedirectReturns(writer, reader);
        }
      }
    }
    if ((restructureOptions & PostSharp.Sdk.CodeWeaver.MethodBodyRestructureOptions.CreateNextBlock) != 0)
    {
      CreateNextBlock();
    }
    SetSuccess(true);
  }
  /// <summary>
  /// Returns null when the body has no entry sequence point; otherwise a block that repeats a copy
  /// of it, which Restructure puts first in the new root.
  /// </summary>
  protected virtual PostSharp.Sdk.CodeModel.InstructionBlock CreateEntrySequencePointBlock(PostSharp.Sdk.CodeModel.MethodBodyDeclaration body, PostSharp.Sdk.CodeModel.InstructionWriter writer)
  {
    PostSharp.Reflection.SymbolSequencePoint symbolSequencePointSave = body.GetEntrySequencePoint();
    if (symbolSequencePointSave == null)
    {
      return null;
    }
    else
    {
      PostSharp.Sdk.CodeModel.InstructionBlock symbolSequencePointRestore = body.CreateInstructionBlock();
      symbolSequencePointRestore.Comment = "New Entry Symbol Sequence Point Block";
      PostSharp.Sdk.CodeModel.InstructionSequence sequence = symbolSequencePointRestore.AddInstructionSequence(null, PostSharp.Sdk.Collections.NodePosition.After, null);
      writer.AttachInstructionSequence(sequence);
      writer.EmitSymbolSequencePoint(new PostSharp.Reflection.SymbolSequencePoint(symbolSequencePointSave));
      // The nop gives the sequence point an instruction to mark.
      writer.EmitInstruction(PostSharp.Sdk.CodeModel.OpCodeNumber.Nop);
      writer.DetachInstructionSequence();
      return symbolSequencePointRestore;
    }
  }
  /// <summary>
  /// Wraps the WeavingHelper so one object per module can be kept in the module cache.
  /// </summary>
  private class WeavingHelperHolder
  {
    public readonly PostSharp.Sdk.CodeWeaver.WeavingHelper weavingHelper;
    public WeavingHelperHolder(PostSharp.Sdk.CodeModel.ModuleDeclaration module)
    {
      weavingHelper = new PostSharp.Sdk.CodeWeaver.WeavingHelper(module);
    }
  }
}
internal sealed class AdviceRegistry
{
  /// <summary>
  /// Walks joinPointKinds from the lowest bit; each set bit's position is the slot index. Bits 1,
  /// 3, 21 and 22 share slot 2 with bit 2, and only the first of them adds a binding. Example:
  /// value 10 sets bits 1 and 3; bit 1 maps to slot 2 and is added, bit 3 also maps to slot 2 and
  /// is skipped. Each binding keeps the full joinPointKinds value.
  /// </summary>
  public void AddAdvice(PostSharp.Sdk.CodeWeaver.IAdvice advice, PostSharp.Sdk.CodeWeaver.JoinPointKinds joinPointKinds)
  {
    int index = 0;
    ulong groups = unchecked((ulong)joinPointKinds);
    var setFieldAccess = false;
    while (groups != 0)
    {
      if ((groups & 1) != 0)
      {
        int kind = index;
        var skip = false;
        switch (kind)
        {
          case 1:
          case 3:
          case 21:
          case 22:
            kind = 2;
            break;
        }
        if (kind == 2)
        {
          if (setFieldAccess)
          {
            skip = true;
          }
          else
          {
            setFieldAccess = true;
          }
        }
        if (!skip)
        {
          var mr = adviceLists [kind];
          if (mr == null)
          {
            mr = new AdviceList();
            adviceLists [kind] = mr;
          }
          {
            mr.Add(new AdviceBinding(advice, joinPointKinds));
          }
        }
      }
      index++;
      groups >>= 1;
    }
  }
  /// <summary>
  /// One list per slot, indexed by bit position in AddAdvice and by AdviceKind in GetAdvices; slots
  /// stay null until advice is added.
  /// </summary>
  private readonly AdviceList[] adviceLists = new AdviceList[44];
  /// <summary>
  /// Returns null when no advice was registered for the kind.
  /// </summary>
  public AdviceList GetAdvices(AdviceKind kind)
  {
    return adviceLists [(int)kind];
  }
  /// <summary>
  /// A null other is allowed and only prepares this registry's lists. When this slot is empty, the
  /// other registry's list object itself is stored, not a new list; every non-null list is prepared
  /// after merging.
  /// </summary>
  public void Merge(AdviceRegistry other)
  {
    for (var index = 0; index < 44; index++)
    {
      if (other != null && other.adviceLists [index] != null)
      {
        if (adviceLists [index] == null)
        {
          adviceLists [index] = other.adviceLists [index];
        }
        else
        {
          adviceLists [index].AddAdvices(other.adviceLists [index]);
        }
      }
      if (adviceLists [index] != null)
      {
        adviceLists [index].Prepare();
      }
    }
  }
  /// <summary>
  /// Stops at the first slot whose list contains advice for the method.
  /// </summary>
  public bool HasAdviceFor(PostSharp.Sdk.CodeModel.MethodDefDeclaration method)
  {
    for (var index = 0; index < 44; index++)
    {
      if (adviceLists [index] != null && adviceLists [index].ContainsAdviceFor(method))
      {
        return true;
      }
    }
    return false;
  }
}
internal static class ConstructorFactory
{
  /// <summary>
  /// The new constructor calls the parameterless System.Object constructor as its base.
  /// </summary>
  public static PostSharp.Sdk.CodeModel.MethodDefDeclaration AddDefaultConstructor(PostSharp.Sdk.CodeModel.TypeDefDeclaration type, System.Reflection.MethodAttributes attributes = System.Reflection.MethodAttributes.Public)
  {
    return AddConstructor(type, type.Module.FindMethod(typeof (System.Object).GetConstructor(System.Type.EmptyTypes), PostSharp.Sdk.CodeModel.BindingOptions.Default), attributes);
  }
  /// <summary>
  /// Adds an instance constructor named .ctor with RTSpecialName and SpecialName added to the given
  /// attributes and a void return. Its body is ldarg.0, a call to baseConstructor and ret.
  /// </summary>
  public static PostSharp.Sdk.CodeModel.MethodDefDeclaration AddConstructor(PostSharp.Sdk.CodeModel.TypeDefDeclaration type, PostSharp.Sdk.CodeModel.IMethod baseConstructor, System.Reflection.MethodAttributes attributes)
  {
    PostSharp.Sdk.CodeModel.MethodDefDeclaration method = new PostSharp.Sdk.CodeModel.MethodDefDeclaration();
    method.Attributes = attributes | System.Reflection.MethodAttributes.RTSpecialName | System.Reflection.MethodAttributes.SpecialName;
    method.CallingConvention = PostSharp.Sdk.CodeModel.CallingConvention.HasThis;
    method.Name = ".ctor";
    type.Methods.Add(method);
    method.ReturnParameter = PostSharp.Sdk.CodeModel.ParameterDeclaration.CreateReturnParameter(type.Module.Cache.GetIntrinsic(PostSharp.Sdk.CodeModel.IntrinsicType.Void));
    method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();
    PostSharp.Sdk.CodeModel.InstructionSequence sequence = method.MethodBody.RootInstructionBlock.AddInstructionSequence(null, PostSharp.Sdk.Collections.NodePosition.After, null);
    using (PostSharp.Sdk.CodeModel.InstructionWriter writer = PostSharp.Sdk.CodeModel.InstructionWriter.GetInstance())
    {
      writer.AttachInstructionSequence(sequence);
      writer.EmitInstruction(PostSharp.Sdk.CodeModel.OpCodeNumber.Ldarg_0);
      writer.EmitInstructionMethod(PostSharp.Sdk.CodeModel.OpCodeNumber.Call, baseConstructor);
      writer.EmitInstruction(PostSharp.Sdk.CodeModel.OpCodeNumber.Ret);
      writer.DetachInstructionSequence();
    }
    return method;
  }
}
/// <summary>
/// A token kind occupies the top 8 bits of a token type.
/// </summary>
internal static class TokenTypeExtensions
{
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static PostSharp.Sdk.CodeModel.TokenType ToTokenType(this TokenKind kind)
  {
    return unchecked((PostSharp.Sdk.CodeModel.TokenType)((int)kind << 24));
  }
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static int GetTokenKindValue(this PostSharp.Sdk.CodeModel.TokenType tokenType)
  {
    return ((int)tokenType ) >> 24;
  }
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static TokenKind GetTokenKind(this PostSharp.Sdk.CodeModel.TokenType tokenType)
  {
    return unchecked((TokenKind)((uint)tokenType >> 24));
  }
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static PostSharp.Sdk.CodeModel.TokenType TokenTypeFromIndex(int index)
  {
    return unchecked((PostSharp.Sdk.CodeModel.TokenType)(index << 24));
  }
}
