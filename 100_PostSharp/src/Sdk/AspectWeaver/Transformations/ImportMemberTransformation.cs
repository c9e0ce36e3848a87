using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
#if PS_FULL
using PostSharp.Sdk.Utilities;
#endif

 namespace PostSharp.Sdk.AspectWeaver.Transformations {
  internal abstract class ImportMemberTransformation : StructuralTransformation {
   protected readonly GenericFieldReference AspectField;
   protected readonly IImportMemberAdviseProperties Properties;
   protected readonly IMemberFinder MemberFinder;
   protected readonly ITypeSignature FieldType;

   public abstract AspectWeaverTransformationInstance CreateInstance(
    AspectWeaverInstance aspectWeaverInstance );

   protected ImportMemberTransformation(
    AspectWeaver aspectWeaver,
    GenericFieldReference aspectField,
    IImportMemberAdviseProperties properties,
    IMemberFinder memberFinder )
    : base( aspectWeaver ) {
    this.AspectField = aspectField;
    this.FieldType = aspectField.Field.FieldType.TranslateType(aspectWeaver.Module);
    this.Properties = properties;
    this.MemberFinder = memberFinder;
    this.Effects.Add( "MemberImport" );

    for ( int i = 0; i < properties.MemberNames.Length; i++ ) {
     this.Effects.Add( StandardEffects.GetMemberImportEffect( properties.MemberNames[i] ) );
    }

    this.Dependencies.Add( new AspectDependency(
     AspectDependencyAction.Order,
     properties.Order.ToAspectDependencyPosition(),
     new AndDependencyCondition(
      new SameAspectInstanceDependencyCondition(), new AspectEffectDependencyCondition("MemberIntroduction"))));
    
    
    for (int i = 0; i < properties.MemberNames.Length; i++) {
     this.Dependencies.Add(new AspectDependency( 
      AspectDependencyAction.Commute,
      new OrDependencyCondition( new SameAspectInstanceDependencyCondition(), new NotDependencyCondition(new AspectEffectDependencyCondition( StandardEffects.GetMemberIntroductionEffect( properties.MemberNames[i] ))))));
    }
  
   }

   protected abstract class ImportMemberTransformationInstance : StructuralTransformationInstance {

    protected ImportMemberTransformationInstance(
     ImportMemberTransformation parent,
     AspectWeaverInstance aspectWeaverInstance )
     : base( parent, aspectWeaverInstance ) {
    }

    protected static GenericMethodReference GetAccessor(GenericMemberReference member, MethodSemantics semantic, TypeDefDeclaration targetType) {
     MethodDefDeclaration accessor = ((MethodGroupDeclaration)member.Member).GetAccessor(semantic);
     if (accessor != null && accessor.IsVirtual && !accessor.IsSealed && !accessor.DeclaringType.IsSealed) {
      GenericMethodReference targetAccessor = accessor.FindOverride(targetType);

      if (!ReferenceEquals(targetAccessor.Method, accessor)) {
       return new GenericMethodReference(targetAccessor.Method,
        targetAccessor.GenericMap.Apply(member.GenericMap));
      } else {
       return targetAccessor;
      }

     } else if (accessor != null) {
      return new GenericMethodReference(accessor, member.GenericMap);
     } else {
      return null;
     }
    }
   }

   protected abstract class InitializationClient : ITypeInitializationClient, IAspectDependencyObject, IAspectInstanceAwareDependencyObject, IPriorityAwareDependencyObject {
    private readonly AspectWeaverInstance aspectWeaverInstance;
    private readonly ImportMemberOrder order;
    private readonly IMethod addToCollectionMethod;
    private readonly AspectDependency[] dependencies;

    public abstract string GetDisplayName();
    protected abstract void EmitLoadValue( InstructionWriter writer );

    protected InitializationClient(
     GenericFieldReference aspectField, 
     AspectWeaverInstance aspectWeaverInstance,
     ImportMemberOrder order,
     IMethod addToCollectionMethod = null) {
     this.AspectField = aspectField;
     this.order = order;
     this.addToCollectionMethod = addToCollectionMethod;
     this.aspectWeaverInstance = aspectWeaverInstance;

     this.dependencies = new AspectDependency[staticDependencies.Length + aspectWeaverInstance.Dependencies.Count + (addToCollectionMethod == null ? 0 : 1)];
     staticDependencies.CopyTo(this.dependencies, 0);
     aspectWeaverInstance.Dependencies.CopyTo(this.dependencies, staticDependencies.Length);

     if (addToCollectionMethod != null) {
      this.dependencies[dependencies.Length - 1] = new AspectDependency(
       AspectDependencyAction.Order, AspectDependencyPosition.After, new AndDependencyCondition(
        new AspectRoleDependencyCondition("CreateBindingCollections"),
        new SameAspectInstanceDependencyCondition()));
     }
    }

    protected GenericFieldReference AspectField { get; private set; }
    #region ITypeInitializationClient Members

    public bool HasEffect(string effect) {
     return false;
    }

    public IList<AspectDependency> Dependencies {
     get { return this.dependencies; }
    }

    public bool IsCommutative {
     get { return false; }
    }

    protected void LoadDelegate(InstructionWriter writer, GenericMethodReference methodRef, IType delegateType) {
     if (order == ImportMemberOrder.BeforeIntroductions) {
      MethodDefDeclaration redirection = IntroduceMemberHelper.GetRedirection(methodRef.Method, this.aspectWeaverInstance);
      if (redirection != null)
      {
       methodRef = new GenericMethodReference(redirection, methodRef.GenericMap);
      }
     }

     TypeDefDeclaration targetType = (TypeDefDeclaration)aspectWeaverInstance.TargetElement.ParentType;
     IMethod method = methodRef.GetInstance(targetType.GetCanonicalGenericInstance());

     #region Prepare instance
     if (method.IsStatic) {
      writer.EmitInstruction(OpCodeNumber.Ldnull);
     } else {
      writer.EmitInstruction(OpCodeNumber.Ldarg_0);
     }
     #endregion

     #region Create the delegate
     if (method.IsVirtual && !method.IsSealed && !method.DeclaringType.IsSealed && this.order == ImportMemberOrder.AfterIntroductions) {
      writer.EmitInstruction(OpCodeNumber.Dup);
      writer.EmitInstructionMethod(OpCodeNumber.Ldvirtftn, method);
     }
     else {
      writer.EmitInstructionMethod(OpCodeNumber.Ldftn, method);
	  }

	  writer.EmitInstructionMethod(OpCodeNumber.Newobj, delegateType.Methods.GetMethod(".ctor", new MethodSignature(
	   delegateType.Module,
	   CallingConvention.HasThis,
	   delegateType.Module.Cache.GetIntrinsic(IntrinsicType.Void),
	   new IntrinsicTypeSignature[] { delegateType.Module.Cache.GetIntrinsic(IntrinsicType.Object), delegateType.Module.Cache.GetIntrinsic(IntrinsicType.IntPtr) }, 0), BindingOptions.Default));
     #endregion
    }

    public void Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope ) {
     IField aspectField = this.AspectField.GetInstance(
      this.aspectWeaverInstance.TargetElement.Module, 
      this.aspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None ));

     InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After );
     writer.AttachInstructionSequence( sequence );
     if (this.addToCollectionMethod == null) {
      this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer );
      this.EmitLoadValue( writer );
      writer.EmitInstructionField( OpCodeNumber.Stfld, aspectField );
     } else {
      this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer);
      writer.EmitInstructionField(OpCodeNumber.Ldfld, aspectField);
      this.EmitLoadValue(writer);
      writer.EmitInstructionMethod(this.addToCollectionMethod.GetCallOpCode(), this.addToCollectionMethod);
     }
     writer.DetachInstructionSequence();
    }

    public bool IsBeforeFieldInitSupported {
     get { return true; }
    }

    #endregion

    public AspectWeaverInstance AspectWeaverInstance {
     get { return this.aspectWeaverInstance; }
    }

    public AspectWeaver AspectWeaver {
     get { return this.aspectWeaverInstance.AspectWeaver; }
    }

    #region IPriorityAwareDependencyObject Members

    int IPriorityAwareDependencyObject.Priority {
     get { return this.aspectWeaverInstance.Priority; }
    }

   

    #endregion

    private static readonly AspectDependency[] staticDependencies = {
                                                      new ProvideAspectRoleDependency("AspectSystemInitialization"),
                                                      new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.After,
                                                                           new AndDependencyCondition(new SameAspectInstanceDependencyCondition(), new AspectRoleDependencyCondition("AspectInstantiation")) ),
                                                      new AspectDependency(AspectDependencyAction.Commute, new SameDependencyObjectTypeCondition() )
                                                     };
   }
  }
 }
