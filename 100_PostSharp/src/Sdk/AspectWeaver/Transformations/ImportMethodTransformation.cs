using System.Globalization;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.AdviceWeavers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using MethodExtensions = PostSharp.Sdk.CodeModel.MethodExtensions;
#if PS_FULL
using PostSharp.Sdk.Utilities;
#endif

 namespace PostSharp.Sdk.AspectWeaver.Transformations {
  internal sealed class ImportMethodTransformation : ImportMemberTransformation {
   public ImportMethodTransformation(
    AspectWeaver aspectWeaver, 
    GenericFieldReference aspectField,
    IImportMemberAdviseProperties properties,
    IMemberFinder memberFinder)
    : base( aspectWeaver, aspectField, properties, memberFinder ) {
    }

   public override AspectWeaverTransformationInstance CreateInstance( 
    AspectWeaverInstance aspectWeaverInstance ) {
    return new ImportMethodTransformationInstance( this, aspectWeaverInstance );
   }

   public override string GetDisplayName( MethodSemantics semantic ) {
    return string.Format(
     CultureInfo.InvariantCulture, 
     "Imports method '{0}' into aspect field '{1}'", 
     string.Join("' or '", Properties.MemberNames),
     AspectField.Field.Name );
   }

   private class ImportMethodTransformationInstance : ImportMemberTransformationInstance {
    private readonly ImportMethodTransformation parent;
    private string methodName;

    public ImportMethodTransformationInstance(
     ImportMethodTransformation parent,
     AspectWeaverInstance aspectWeaverInstance )
     : base( parent, aspectWeaverInstance ) {
     this.parent = parent;
    }

    public override string GetDisplayName( MethodSemantics semantic ) {
     if (this.methodName != null) {
      return string.Format(
        CultureInfo.InvariantCulture,
        "Imports method '{0}' into aspect field '{1}'",
        methodName,
        parent.AspectField.Field.Name );
     } else {
      return parent.GetDisplayName( semantic );
     }
    }

    public override void Implement( TransformationContext context ) {
     TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

     GenericMap aspectFieldTypeContext = parent.FieldType.GetGenericContext(GenericContextOptions.None);
     aspectFieldTypeContext = aspectFieldTypeContext.Apply(parent.AspectField.GenericMap.Translate(parent.FieldType.Module));

     GenericMap aspectInstanceContex = aspectFieldTypeContext.Apply(this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));

     GenericMethodReference targetMethodRef;
     if (!parent.MemberFinder.TryFindMethod(targetType, this.AspectWeaverInstance.AspectType, out targetMethodRef)
      || !VisibilityHelper.IsVisible(targetMethodRef.Method, targetType)) {
      if (parent.Properties.IsRequired) {
       IMethodSignature delegateSignature = ((IMethodSignature)targetType.Module.FindMethod(parent.FieldType.GetTypeDefinition(), "Invoke"))
        .MapGenericArguments(aspectInstanceContex);

       AspectWeaverMessageSource.Instance.Write(
        targetType,
        SeverityType.Error,
        "LA0075",
        parent.AspectField,
        targetType,
        string.Join("\" or \"", parent.Properties.MemberNames),
        new MethodSignature(delegateSignature));
       return;
      }

      // Another aspect may introduce the member later on the type: it is looked up again when the type is initialized.
      targetMethodRef = null;
     }
     else {
      this.methodName = targetMethodRef.Method.Name;
     }

     IType delegateType = targetType.Module.GetType(parent.FieldType.MapGenericArguments(aspectInstanceContex));
    

     Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType,
      new MethodImportInitializationClient(
       parent.AspectField,
       this.AspectWeaverInstance,
       delegateType,
       targetMethodRef,
       parent.Properties.Order,
       targetMethodRef == null ? this : null),
      TypeInitializationClientScopes.Instance);
    }

    /// <summary>
    /// Finds the member that another aspect introduced after the import was applied (none when it is not there, or
    /// when the current aspect introduced it).
    /// </summary>
    internal GenericMethodReference FindMethodIntroducedByAnotherAspect() {
     TypeDefDeclaration targetType = (TypeDefDeclaration)this.AspectWeaverInstance.TargetElement.ParentType;
     GenericMethodReference targetMethodRef;
     if (!parent.MemberFinder.TryFindMethod(targetType, this.AspectWeaverInstance.AspectType, out targetMethodRef)
      || !VisibilityHelper.IsVisible(targetMethodRef.Method, targetType)
      || targetMethodRef.Method.GetTag<object>(IntroduceMemberTransformation.IntroducingAspectWeaverInstanceTag) == this.AspectWeaverInstance) {
      return null;
     }

     return targetMethodRef;
    }
   }

   private class MethodImportInitializationClient : InitializationClient {
    private readonly GenericMethodReference method;
    private readonly IType delegateType;
    private readonly ImportMethodTransformationInstance lateImport;

    public MethodImportInitializationClient(
     GenericFieldReference aspectField,
     AspectWeaverInstance aspectWeaverInstance,
     IType delegateType,
     GenericMethodReference method,
     ImportMemberOrder order,
     ImportMethodTransformationInstance lateImport = null)
     : base( aspectField, aspectWeaverInstance, order ) {
     this.delegateType = delegateType;
     this.method = method;
     this.lateImport = lateImport;
    }

    public override string GetDisplayName() {
     return "Imports method " + method?.Method.Name;
    }

    protected override void EmitLoadValue( InstructionWriter writer ) {
     GenericMethodReference importedMethod = this.method ?? this.lateImport.FindMethodIntroducedByAnotherAspect();
     if (importedMethod == null) {
      writer.EmitInstruction(OpCodeNumber.Ldnull);
      return;
     }

     this.LoadDelegate( writer, importedMethod, this.delegateType );
    }
   }
  }
 }
