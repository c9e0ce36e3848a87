/*
 * Works out which members of an AdviceArgs-derived parameter a method body never needs, as a bit
 * mask where set bits mean "can be ignored", and records that mask in a tag on the method. The
 * mask comes from scanning each instruction with InstructionScanner, which looks for loads of the
 * parameter, calls listed in MethodExecutionLookups, calls that pass the object on, and field
 * accesses that could let it escape. Concrete callees are analyzed recursively, with
 * methodsInAnalysis breaking cycles. The protected Initialize must run before Analyze, because
 * ComputeOptimizations and the scanner dereference adviceArgsType. Analyze also writes the mask
 * into a custom attribute, and weavers read it back through GetCachedOptimizations, which tries
 * the tag first and then the attribute.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver
{
  /// <summary>
  /// Base class for method-level optimization analyzers.
  /// </summary>
  public abstract class AdviceAnalyzer : IAdviceAnalyzer
  {
    /// <summary>
    /// Tag holding the computed mask on a method, read back by GetCachedOptimizations.
    /// </summary>
    static readonly TagId adviceAnalyzerOptimizationsTagId = TagId.Register( "8ACCC7A5-263E-4499-BEBB-3812F268EACC" );
    /// <summary>
    /// Tag marking that LA0039 has already been written for a method, so CheckMethodSealed warns at
    /// most once per method.
    /// </summary>
    static readonly TagId adviceAnalyzerErrorTagId = TagId.Register("C21BD6DD-3F5A-4A0C-8959-7D331C5CE67F");

    /// <summary>
    /// Maps AdviceArgs member methods, matched with MethodComparer, to the "used" bits that a call
    /// to them adds. It is only read here and is exposed to subclasses through
    /// MethodExecutionLookups.
    /// </summary>
    readonly Dictionary<IMethod, long> methodExecutionLookups = new Dictionary<IMethod, long>( MethodComparer.GetInstance() );
    /// <summary>
    /// Methods whose analysis is in progress on the current recursion path. A failed Add means the
    /// callee is already on that path.
    /// </summary>
    readonly HashSet<MethodDefDeclaration> methodsInAnalysis = new HashSet<MethodDefDeclaration>();
    private ITypeSignature adviceArgsType;
    private IMethod optimizationAttributeConstructor;
    private SerializationType optimizationSerializationType;
    /// <summary>
    /// Supplies the aspect-specific masks, the cached lookup and the attribute type used throughout
    /// the analysis.
    /// </summary>
    private readonly AdviceAnalyzerFlags flags;

    protected AdviceAnalyzer( AdviceAnalyzerFlags flags )
    {
      this.flags = flags;
    }

    public abstract void Initialize( ModuleDeclaration module );

    /// <summary>
    /// Sets the state that ComputeOptimizations and Analyze depend on, so this overload must run
    /// before either of them.
    /// </summary>
    protected void Initialize( ModuleDeclaration module, IMethod optimizationAttributeConstructor,
      SerializationType optimizationSerializationType )
    {
      this.adviceArgsType = module.FindType( typeof (AdviceArgs) );
      this.optimizationSerializationType = optimizationSerializationType;
      this.optimizationAttributeConstructor = optimizationAttributeConstructor;
    }

    protected Dictionary<IMethod, long> MethodExecutionLookups
    {
      get { return this.methodExecutionLookups; }
    }

    /// <summary>
    /// Only a virtual method that can still be overridden, because neither it nor its type is
    /// sealed, gets the LA0039 warning. The tag check keeps repeated calls from warning again.
    /// </summary>
    protected internal static void CheckMethodSealed( MethodDefDeclaration method )
    {
      if (method.IsVirtual
        && !method.IsSealed
        && !method.DeclaringType.IsSealed
        && method.GetTag<object>(adviceAnalyzerErrorTagId) == null )
      {
        SdkMessages.Messages.Write( method, SeverityType.Warning, "LA0039", method );
        method.SetTag(adviceAnalyzerErrorTagId, "LA0039");
      }
    }

    void ComputeOptimizations( MethodDefDeclaration method, out long optimizations )
    {
      // When flags already has a result for this method, it is returned unchanged and no tag is
      // written.
      long? cachedOptimizations = this.flags.GetOptimizations( null, method, false );

      if ( cachedOptimizations.HasValue )
      {
        optimizations = cachedOptimizations.Value;
        return;
      }

      optimizations = 0;
      // Holds -1 when no parameter is AdviceArgs-compatible, -2 when more than one is, and
      // otherwise the zero-based parameter position.
      int adviceArgsParameterIndex = -1;

      ITypeSignature translatedAdviceArgsType = this.adviceArgsType.TranslateType( method.Module );

      // Search the AdviceArgs or derived in parameters.
      for ( int i = 0; i < method.Parameters.Count; i++ )
      {

        if ( method.Parameters[i].ParameterType.IsAssignableTo( translatedAdviceArgsType ) )
        {
          if ( adviceArgsParameterIndex == -1 )
          {
            adviceArgsParameterIndex = i;
          }
          else
          {
            // If two parameters refer to AdviceArgs, we cannot do anything.
            adviceArgsParameterIndex = -2;
            break;
          }
        }
      }

      // If the method does not have a body, nothing can be done.
      if ( !method.HasBody )
      {
        // This check runs after the parameter search but before any scan, so a method without a
        // body returns 0 and no tag is written.
        optimizations = 0;
        return;
      }
        

      if ( adviceArgsParameterIndex >= 0 )
      {
        // For example, an instance method with AdviceArgs as its second parameter starts at index
        // 1, moves to argument 2 and gets Ldarg_2.
        if ( !method.IsStatic )
        {
          // If the method is not static, index 0 means "this", so we have to increment the index.
          adviceArgsParameterIndex++;
        }

        OpCodeNumber ldargOpCode;

        switch ( adviceArgsParameterIndex )
        {
          case 0:
            ldargOpCode = OpCodeNumber.Ldarg_0;
            break;
          case 1:
            ldargOpCode = OpCodeNumber.Ldarg_1;
            break;
          case 2:
            ldargOpCode = OpCodeNumber.Ldarg_2;
            break;
          case 3:
            ldargOpCode = OpCodeNumber.Ldarg_3;
            break;
          // Argument 4 and higher have no short load form. Nop disables the short-form match, so
          // the scanner falls back on Ldarg and Ldarg_S.
          default:
            ldargOpCode = OpCodeNumber.Nop;
            break;
        }

        InstructionScanner scanner = new InstructionScanner( this, method, adviceArgsParameterIndex, ldargOpCode );

        method.MethodBody.ForEachInstruction( scanner.ScanInstruction );

        // An "ignore" bit survives only if no scanned instruction marked it used. For example,
        // ignore-all 0b0111 with accumulated 0b0010 gives 0b0101.
        optimizations = this.flags.IgnoreAllAdviceArgsMembersFlags & ~scanner.AccumulatedFlags;

        // A parameter that is never loaded lets the whole AdviceArgs object be ignored as well.
        if (!scanner.ParameterUsed)
          optimizations |= this.flags.IgnoreAdviceArgsFlag;
      }
      else if ( adviceArgsParameterIndex == -1 )
      {
        // There is no AdviceArgs in the parameter list, therefore, it must be
        // obtained by another way (i.e. escapes), therefore, we cannot do anyting.
        optimizations = this.flags.IgnoreAllAdviceArgsMembersFlags | this.flags.IgnoreAdviceArgsFlag;
      }
      else
      {
        // Ignore all optimizations.
        optimizations = 0;
      }


      // Register the analysis result of the method in a tag.
      method.SetTag( adviceAnalyzerOptimizationsTagId, optimizations );
    }

    /// <summary>
    /// Callback state for one pass over one method body. It collects "used" bits into
    /// accumulatedFlags and whether the parameter was loaded at all.
    /// </summary>
    sealed class InstructionScanner
    {
      private readonly AdviceAnalyzer analyzer;
      private readonly MethodDefDeclaration method;
      private long accumulatedFlags;
      private readonly OpCodeNumber loadOpCode;
      private readonly int parameterIndex;
      private bool parameterUsed;

      public InstructionScanner( AdviceAnalyzer analyzer, MethodDefDeclaration method, int parameterIndex, OpCodeNumber loadOpCode)
      {
        this.analyzer = analyzer;
        this.method = method;
        this.parameterIndex = parameterIndex;
        this.loadOpCode = loadOpCode;
        this.accumulatedFlags = 0;
        this.parameterUsed = false;
      }

      public long AccumulatedFlags
      {
        get { return this.accumulatedFlags; }
      }

      public bool ParameterUsed
      {
        get { return this.parameterUsed; }
      }


      /// <summary>
      /// Returns false only in the two cases that set the mask to IgnoreAllFlags outright, and true
      /// otherwise.
      /// </summary>
      public bool ScanInstruction( InstructionReader instructionReader )
      {
        Instruction instruction = instructionReader.CurrentInstruction;

        // Loading of the AdviceArgs parameter.
        if (instruction.OpCodeNumber == this.loadOpCode && this.loadOpCode != OpCodeNumber.Nop ||
          instruction.OpCodeNumber == OpCodeNumber.Ldarg && instruction.Int16Operand == (short)this.parameterIndex ||
          instruction.OpCodeNumber == OpCodeNumber.Ldarg_S && instruction.ByteOperand == this.parameterIndex)
        {
          // A matching load returns at once, so a load instruction never reaches the call and
          // field checks below.
          this.parameterUsed = true;
          return true;
        }

        // Check for calls on AdvevArgs members.
        if ( instruction.OperandType == System.Reflection.Emit.OperandType.InlineMethod )
        {
          IMethod method = instruction.MethodOperand;
          long lookup;
          
          // A known AdviceArgs member contributes its bits directly, with no parameter inspection.
          if (this.analyzer.methodExecutionLookups.TryGetValue(method, out lookup))
          {
            this.accumulatedFlags |= lookup;
            return true;
          }

          // Check whether AdviceArgs is passed to another method.
          ITypeSignature translatedType =
            this.analyzer.adviceArgsType.TranslateType( method.Module );

          // Only the first AdviceArgs-compatible parameter of the callee is considered, because
          // the break after handling it ends the loop.
          for ( int i = 0; i < method.ParameterCount; i++ )
          {
            if ( method.GetParameterType( i ).IsAssignableTo( translatedType ) )
            {
              // The callee's body cannot be relied on here: an overridable virtual reached through
              // callvirt, a callvirt into another assembly, or ldvirtftn. The decision therefore
              // falls back on the optimization attribute of the callee's definition.
              if ( instruction.OpCodeNumber == OpCodeNumber.Callvirt && method.IsVirtual
                   && !method.IsSealed && !method.DeclaringType.IsSealed
                   || ( instruction.OpCodeNumber == OpCodeNumber.Callvirt && method.DeclaringType.DeclaringAssembly != this.method.DeclaringType.DeclaringAssembly)

                   || instruction.OpCodeNumber == OpCodeNumber.Ldvirtftn )
              {

                long? methodOptimizations =
                  GetOptimizationsFromAttribute(method.GetMethodDefinition(),
                                            this.analyzer.flags.CustomAttributeType, false);

                // With no attribute to consult, LA0108 is reported at the call's sequence point
                // and everything is treated as used.
                if ( !methodOptimizations.HasValue )
                {
                  SdkMessages.Messages.Write( MessageLocation.Of( instruction.LastSymbolSequencePoint ),
                    SeverityType.Warning,
                    "LA0108",
                    this.method, method, this.analyzer.adviceArgsType );

                  this.accumulatedFlags = this.analyzer.flags.IgnoreAllFlags;
                  return false;
                }

                // Every bit the callee does not declare ignorable becomes used.
                this.accumulatedFlags |= ~methodOptimizations.Value;
              }
              else
              {
                // The AdviceArgs is passed to a concrete method.
                long calleeOptimizations;
                MethodDefDeclaration calleeDefinition = method.GetMethodDefinition();

                // Recursion guard: if the callee is already being analyzed, everything it might
                // touch is assumed used, and the parameter loop stops.
                if ( !this.analyzer.methodsInAnalysis.Add( calleeDefinition ) )
                {
                  // The callee is already being analyzed (recursive call), so assume it uses everything.
                  this.accumulatedFlags |= this.analyzer.flags.IgnoreAllFlags;
                  break;
                }

                // The finally block removes the callee even if analysis throws, so a later,
                // non-recursive call to the same method is analyzed again.
                try
                {
                  this.analyzer.ComputeOptimizations( calleeDefinition, out calleeOptimizations );
                }
                finally
                {
                  this.analyzer.methodsInAnalysis.Remove( calleeDefinition );
                }
                // The callee's ignore mask is inverted within IgnoreAllFlags, so its non-ignorable
                // bits count as used by this method too.
                this.accumulatedFlags |= this.analyzer.flags.IgnoreAllFlags & ~calleeOptimizations;
              }

              break;
            }
          }
        }

          // Check whether AdviceArgs is stored in a field.
        else if ( instruction.OperandType == System.Reflection.Emit.OperandType.InlineField )
        {
          // Any field instruction, load or store, whose field type is AdviceArgs-compatible counts
          // as an escape, and everything is marked used.
          IField field = instruction.FieldOperand;
          if ( field.FieldType.IsAssignableTo( this.analyzer.adviceArgsType ) )
          {
            this.accumulatedFlags = this.analyzer.flags.IgnoreAllFlags;
            return false;
          }
        }


        return true;
      }
    }

    /// <summary>
    /// Performs the analysis on the method and adds the annotation 
    /// indicating the optimizations.
    /// </summary>
    public virtual void Analyze( MethodDefDeclaration method )
    {
      // Without an optimizer license the method is left untouched, with no tag and no attribute.
      if ( !LicenseManager.IsLicensed( method.Module, SeverityType.None, LicenseRequirement.AspectOptimizer, false ) )
      {
        return;
      }
      
      long optimizations;
      this.ComputeOptimizations( method, out optimizations );

      // The mask is cast to int for the attribute argument, so only its low 32 bits are stored.
      CustomAttributeDeclaration attribute = new CustomAttributeDeclaration( this.optimizationAttributeConstructor );

      attribute.ConstructorArguments.Add(
        new MemberValuePair( MemberKind.Parameter,
          0,
          "optimizations",
          new SerializedValue( this.optimizationSerializationType, (int) optimizations ) ) );

      method.CustomAttributes.Add( attribute );
    }

    /// <summary>
    /// Utility method that can be used by aspect weavers to decode the
    /// annotations set up by the previous.
    /// </summary>
    [Obsolete]
    public static long? GetCachedOptimizations( MethodDefDeclaration method,
      Type customAttributeType, bool warning )
    {
      return GetCachedOptimizations(null, method, customAttributeType, warning);
    }
    /// <summary>
    /// The license check applies only when a weaver is given, so a null weaver skips it.
    /// </summary>
    public static long? GetCachedOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method, 
      Type customAttributeType, bool warning)
    {

      if (aspectWeaver != null && !LicenseManager.IsLicensed(aspectWeaver.AspectType.Module, SeverityType.None, LicenseRequirement.AspectOptimizer, false ))
        return null;
      
      long optimizations;

      // A mask tagged during this compilation takes precedence over any attribute.
      long? cachedOptimizations = method.GetTag<long?>( adviceAnalyzerOptimizationsTagId );

      if ( cachedOptimizations.HasValue )
      {
        optimizations = cachedOptimizations.Value;
        return optimizations;
      }
      else
      {
        return GetOptimizationsFromAttribute( method, customAttributeType, warning );
      }
    }

    /// <summary>
    /// Reads the first attribute of the given type and converts its first constructor argument to
    /// long. When none is found, it returns null, and if warning is true it first writes LA0036 at
    /// debug severity.
    /// </summary>
    static long? GetOptimizationsFromAttribute( MethodDefDeclaration method, Type customAttributeType, bool warning )
    {
      ModuleDeclaration module = method.Module;

      IEnumerator<CustomAttributeDeclaration> existingAttributeEnumerator =
        method.CustomAttributes.GetByTypeEnumerator( (IType) module.FindType( customAttributeType ) );

      if ( existingAttributeEnumerator.MoveNext() )
      {
        return Convert.ToInt64( existingAttributeEnumerator.Current.ConstructorArguments[0].Value.Value );
      }

      if ( warning )
      {
        SdkMessages.Messages.Write( method, SeverityType.Debug, "LA0036", method,
          method.DeclaringAssembly.Name );
      }

      return null;
    }
  }
}
