/*
 * Imports an event of the target type into an aspect field. At weave time it finds the event and
 * checks that the event's type equals the field type's first generic argument. It then keeps only
 * the add and remove accessors that are visible from the target type and registers a
 * type-initialization client. That client emits IL that builds one delegate per accessor, or null,
 * and passes both to the field type's two-argument constructor. A per-module Assets object holds
 * the EventAccessor<> definition and the constructor signature used to find that constructor.
 */
using System;
using System.Globalization;
using System.Linq;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

 namespace PostSharp.Sdk.AspectWeaver.Transformations {
  internal class ImportEventTransformation : ImportMemberTransformation {
   private readonly Assets assets;
   public ImportEventTransformation(
    AspectWeaver aspectWeaver,
    GenericFieldReference aspectField,
    IImportMemberAdviseProperties properties,
    IMemberFinder memberFinder )
    : base( aspectWeaver, aspectField, properties, memberFinder ) {
    // Assets is fetched from the module cache, with the lambda as the factory that builds it from
    // the module.
    this.assets = aspectWeaver.Module.Cache.GetItem<Assets>( 
     () => {
      return new Assets( aspectWeaver.Module );
     });
   }

   public override AspectWeaverTransformationInstance CreateInstance(
    AspectWeaverInstance aspectWeaverInstance ) {
    return new ImportEventTransformationInstance( this, aspectWeaverInstance );
   }

   public override string GetDisplayName( MethodSemantics semantic ) {
    // Lists every candidate name quoted; for example, names A and B give "['A'; 'B']".
    return string.Format(
     CultureInfo.InvariantCulture,
     "Imports the first event from the list [{0}] into aspect field '{1}'",
     string.Join( "; ", this.Properties.MemberNames.Select( n => "'" + n + "'" ) ),
     this.AspectField.Field.Name);
   }

   private class ImportEventTransformationInstance : ImportMemberTransformationInstance {
    private readonly ImportEventTransformation parent;

    public ImportEventTransformationInstance(
     ImportEventTransformation parent,
     AspectWeaverInstance aspectWeaverInstance )
     : base( parent, aspectWeaverInstance ) {
     this.parent = parent;
    }

    public override void Implement( TransformationContext context ) {
     TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;
     // Applies the aspect field's generic map to the field type so that its generic arguments are
     // concrete; the cast requires the field type to be a generic instance.
     GenericTypeInstanceTypeSignature aspectFieldType = (GenericTypeInstanceTypeSignature)this.parent.FieldType.GetNakedType(TypeNakingOptions.None).MapGenericArguments(this.parent.FieldType.GetGenericContext(GenericContextOptions.None).Apply(this.parent.AspectField.GenericMap));

     GenericEventReference eventRef;
     // With no match, a required import reports LA0082 with all candidate names. An optional one
     // returns silently. In both cases no client is registered, so the field is not assigned.
     if (!this.parent.MemberFinder.TryFindEvent(targetType, this.AspectWeaverInstance.AspectType, out eventRef)) {
      if (this.parent.Properties.IsRequired) {
       AspectWeaverMessageSource.Instance.Write(targetType, SeverityType.Error, "LA0082",
        this.parent.AspectField.Field,
        targetType,
        string.Join( "; ", this.parent.Properties.MemberNames.Select( n => "\"" + n + "\"" ) ));
      }
      return;
     }

     // Mismatched event types report LA0083, as an error when the import is required and as a
     // warning otherwise, and nothing is registered.
     if (!eventRef.GetEventType(targetType).Equals(aspectFieldType.GenericArguments[0])) {
      AspectWeaverMessageSource.Instance.Write(targetType, this.parent.Properties.IsRequired ? SeverityType.Error : SeverityType.Warning, "LA0083",
       this.parent.AspectField.Field,
       eventRef );
      return;
     }

     // An adder that cannot be seen from the target type becomes null, and the emitted code then
     // passes null instead of a delegate.
     GenericMethodReference targetAdder = GetAccessor(eventRef, MethodSemantics.AddOn, targetType);
     if (!VisibilityHelper.IsVisible(targetAdder.Method, targetType))
      targetAdder = null;

     // The remover is handled the same way as the adder.
     GenericMethodReference targetRemover = GetAccessor(eventRef, MethodSemantics.RemoveOn, targetType);
     if (!VisibilityHelper.IsVisible(targetRemover.Method, targetType))
      targetRemover = null;

     GenericMap aspectFieldTypeContext = aspectFieldType.GetGenericContext(GenericContextOptions.None);

     // The delegate type is EventAccessor<> instantiated with the field type's generic context.
     IType delegateType = targetType.Module.GetType(parent.assets.EventAccessorDelegateType.GetGenericInstance(aspectFieldTypeContext));
     // Finds the field type's constructor whose signature matches the cached one: void, taking two
     // EventAccessor<T> parameters.
     IMethod eventConstructor = targetType.Module.GetType(aspectFieldType).Methods.GetMethod(".ctor", parent.assets.EventConstructorSignature, BindingOptions.Default);

     // Registered at instance scope, ordered by the import's Order property.
     Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType,
      new EventInitializationClient(this.parent.AspectField, this.AspectWeaverInstance, targetAdder, targetRemover, delegateType, eventConstructor, eventRef.Member.Name, this.parent.Properties.Order),
      TypeInitializationClientScopes.Instance);
    }
   }

   private class EventInitializationClient : InitializationClient {
    private readonly string eventName;
    private readonly GenericMethodReference addMethod;
    private readonly GenericMethodReference removeMethod;
    private readonly IType delegateType;
    private readonly IMethod eventConstructor;

    public EventInitializationClient(
     GenericFieldReference aspectField,
     AspectWeaverInstance aspectWeaverInstance,
     GenericMethodReference addMethod,
     GenericMethodReference removeMethod,
     IType delegateType,
     IMethod propertyConstructor,
     string eventName,
     ImportMemberOrder order)
     : base( aspectField, aspectWeaverInstance, order ) {
     this.addMethod = addMethod;
     this.removeMethod = removeMethod;
     this.delegateType = delegateType;
     this.eventName = eventName;
     // The constructor argument named propertyConstructor is the event constructor found in
     // Implement.
     this.eventConstructor = propertyConstructor;
    }

    public override string GetDisplayName() {
     return "Imports event " + this.eventName;
    }

    /// <summary>
    /// The adder is pushed first and the remover second, matching the constructor's parameter
    /// order. Newobj then pops both and pushes the new instance.
    /// </summary>
    protected override void EmitLoadValue( InstructionWriter writer ) {
     if (addMethod != null) {
      LoadDelegate( writer, this.addMethod, this.delegateType );
     } else {
      writer.EmitInstruction( OpCodeNumber.Ldnull );
     }
     if (this.removeMethod != null) {
      LoadDelegate(writer, this.removeMethod, this.delegateType);
     } else {
      writer.EmitInstruction(OpCodeNumber.Ldnull);
     }
     writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.eventConstructor );
    }
   }

   private class Assets {
    public readonly IMethodSignature EventConstructorSignature;
    public readonly IGenericTypeDefinition EventAccessorDelegateType;

    public Assets(ModuleDeclaration module) {
     // The map has one type generic parameter, so the signature is written in terms of the
     // declaring type's own parameter T and matches any instantiation of the field type.
     GenericMap selfGenericMap = new GenericMap(module, module.Cache.GetGenericParameterArray(1, GenericParameterKind.Type));
     this.EventAccessorDelegateType = (IGenericTypeDefinition)module.FindType(typeof(EventAccessor<>));
     // The constructor signature has an instance calling convention, a void return, and two
     // EventAccessor<T> parameters.
     this.EventConstructorSignature = new MethodSignature(module, CallingConvention.HasThis, module.Cache.GetIntrinsic(IntrinsicType.Void), 
      new IType[] {
      EventAccessorDelegateType.GetGenericInstance(selfGenericMap),
      EventAccessorDelegateType.GetGenericInstance(selfGenericMap) }, 0);
    }
   }
  }
 }
