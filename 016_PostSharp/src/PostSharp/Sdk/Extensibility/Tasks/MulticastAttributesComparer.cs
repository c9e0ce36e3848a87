/*
 * Decides whether a method, field, parameter, type, event or property matches a combination of
 * MulticastAttributes flags. For methods, fields and types, the flags are grouped into categories
 * such as visibility, scope, abstraction, virtuality, implementation and generation, and the
 * element passes only if, in each category tested, at least one requested flag matches its
 * metadata. The generation category is always tested last, through an
 * AttributeApplicabilityChecker created once from the module and shared by every call; that
 * checker can also reject an element outright. Events and properties are judged by the flags of
 * one accessor method, while parameters use a separate scheme built on by-ref types and In/Out
 * flags.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility.Tasks
{
  public sealed class MulticastAttributesComparer
  {
    /// <summary>
    /// Sorts a declaration into NotApplicable, UserGenerated or CompilerGenerated; it is consulted
    /// only after all the cheaper flag tests have passed.
    /// </summary>
    private readonly AttributeApplicabilityChecker applicabilityChecker;
    public MulticastAttributesComparer(ModuleDeclaration module)
    {
      this.applicabilityChecker = new AttributeApplicabilityChecker(module);
    }
    /// <summary>
    /// When includeAnyGeneration is true, the generation check is skipped entirely, so a method is
    /// accepted even if the checker would have reported it as NotApplicable.
    /// </summary>
    public bool CompareMethodAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, MethodDefDeclaration candidateMethod, bool includeAnyGeneration)
    {
      return this.CompareMemberAttributes(acceptableAttributes, candidateMethod.Attributes, candidateMethod, includeAnyGeneration);
    }
    /// <summary>
    /// Same as the overload above with includeAnyGeneration false, so the generation flags and the
    /// NotApplicable veto both apply.
    /// </summary>
    public bool CompareMethodAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, MethodDefDeclaration candidateMethod)
    {
      return this.CompareMethodAttributes(acceptableAttributes, candidateMethod, false);
    }
    /// <summary>
    /// The flags and the declaration are separate parameters so that events can supply an
    /// accessor's flags while the generation check runs on the event itself. Example:
    /// Public|Instance|NonAbstract|Virtual|Managed|UserGenerated against a public, non-static,
    /// non-abstract virtual IL method that the checker reports as UserGenerated passes all five
    /// nested tests and returns true.
    /// </summary>
    private bool CompareMemberAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, MethodAttributes memberAttributes, MetadataDeclaration declaration, bool includeAnyGeneration = false)
    {
      // All returns before the checker is called, so NotApplicable declarations are accepted in
      // this case too.
      if (acceptableAttributes == global::PostSharp.Extensibility.MulticastAttributes.All)
        return true;
      // Access levels form a 3-bit enumeration, not independent bits, so they are compared by
      // equality. A bit test would be wrong here: FamORAssem (5) shares bits with both Family (4)
      // and Assembly (3).
      MethodAttributes methodAttributes = memberAttributes & MethodAttributes.MemberAccessMask;
      // If acceptableAttributes contains no visibility flag at all, no alternative can match and
      // the result is false; the same holds for every later category.
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Internal) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.Assembly || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Public) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.Public || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Protected) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.Family || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalAndProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.FamANDAssem || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalOrProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.FamORAssem || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Private) != global::PostSharp.Extensibility.MulticastAttributes.Default && methodAttributes == MethodAttributes.Private)
      {
        // PrivateScope is zero, so comparing against it tests whether the Static bit is clear.
        // Requesting both Static and Instance accepts either kind of method.
        if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Static) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Static) != MethodAttributes.PrivateScope || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Instance) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Static) == MethodAttributes.PrivateScope)
        {
          // Same pattern for abstraction: Abstract matches when the bit is set, NonAbstract when
          // it is clear.
          if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Abstract) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Abstract) != MethodAttributes.PrivateScope || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.NonAbstract) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Abstract) == MethodAttributes.PrivateScope)
          {
            if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Virtual) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Virtual) != MethodAttributes.PrivateScope || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.NonVirtual) != global::PostSharp.Extensibility.MulticastAttributes.Default && (memberAttributes & MethodAttributes.Virtual) == MethodAttributes.PrivateScope)
            {
              // flag is true only when neither PinvokeImpl nor UnmanagedExport is set. This is
              // what Managed matches, and NonManaged matches the opposite.
              bool flag = (memberAttributes & (MethodAttributes.PinvokeImpl | MethodAttributes.UnmanagedExport)) == MethodAttributes.PrivateScope;
              if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Managed) != global::PostSharp.Extensibility.MulticastAttributes.Default && flag || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.NonManaged) != global::PostSharp.Extensibility.MulticastAttributes.Default && !flag)
              {
                // Skips the checker, so the UserGenerated and CompilerGenerated flags are ignored.
                if (includeAnyGeneration)
                  return true;
                ApplicabilityResult applicabilityResult = this.applicabilityChecker.GetApplicability(declaration);
                // NotApplicable rejects the member whichever generation flags were requested.
                if (applicabilityResult == ApplicabilityResult.NotApplicable)
                  return false;
                // Accepts only if the checker's classification is one of the requested generation
                // kinds; with neither flag set, the member is rejected.
                if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.UserGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.UserGenerated || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.CompilerGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.CompilerGenerated)
                  return true;
              }
            }
          }
        }
      }
      return false;
    }
    /// <summary>
    /// Tests visibility, scope, literalness and generation. Fields have no abstraction, virtuality
    /// or implementation categories, and there is no option to skip the generation check.
    /// </summary>
    public bool CompareFieldAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, FieldDefDeclaration candidateField)
    {
      if (acceptableAttributes == global::PostSharp.Extensibility.MulticastAttributes.All)
        return true;
      FieldAttributes attributes = candidateField.Attributes;
      // As for methods, field access is an enumeration under FieldAccessMask, so it is matched by
      // equality.
      FieldAttributes fieldAttributes = attributes & FieldAttributes.FieldAccessMask;
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Internal) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.Assembly || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Public) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.Public || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Protected) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.Family || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalAndProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.FamANDAssem || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalOrProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.FamORAssem || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Private) != global::PostSharp.Extensibility.MulticastAttributes.Default && fieldAttributes == FieldAttributes.Private)
      {
        if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Static) != global::PostSharp.Extensibility.MulticastAttributes.Default && (attributes & FieldAttributes.Static) != FieldAttributes.PrivateScope || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Instance) != global::PostSharp.Extensibility.MulticastAttributes.Default && (attributes & FieldAttributes.Static) == FieldAttributes.PrivateScope)
        {
          // flag is true for fields with the Literal bit set, so Literal selects them and
          // NonLiteral selects all others.
          bool flag = (attributes & FieldAttributes.Literal) != FieldAttributes.PrivateScope;
          if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Literal) != global::PostSharp.Extensibility.MulticastAttributes.Default && flag || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.NonLiteral) != global::PostSharp.Extensibility.MulticastAttributes.Default && !flag)
          {
            // Runs only after the visibility, scope and literal tests pass; NotApplicable vetoes
            // the field.
            ApplicabilityResult applicabilityResult = this.applicabilityChecker.GetApplicability(candidateField);
            if (applicabilityResult == ApplicabilityResult.NotApplicable)
              return false;
            if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.UserGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.UserGenerated || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.CompilerGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.CompilerGenerated)
              return true;
          }
        }
      }
      return false;
    }
    /// <summary>
    /// There is no All shortcut and no generation check here. Parameters are classified only as in,
    /// out or ref, and AnyParameter passes only if all of its bits are present.
    /// </summary>
    public bool CompareParameterAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, ParameterDeclaration candidateParameter)
    {
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.AnyParameter) == global::PostSharp.Extensibility.MulticastAttributes.AnyParameter)
        return true;
      // Custom modifiers are stripped so that a modifier wrapper cannot hide the pointer
      // signature. flag is true only for managed pointers, meaning by-ref parameters.
      PointerTypeSignature pointerTypeSignature = candidateParameter.ParameterType.GetNakedType(TypeNakingOptions.IgnoreAllCustomModifiers) as PointerTypeSignature;
      bool flag = pointerTypeSignature != null ? pointerTypeSignature.IsManaged : false;
      // Every parameter that is not by-ref counts as an in parameter, whatever its In/Out metadata
      // flags say.
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InParameter) != global::PostSharp.Extensibility.MulticastAttributes.Default && !flag)
        return true;
      // A by-ref parameter is out only when Out is set and In is clear. Example: Out alone gives
      // out, while In|Out or neither flag falls through to ref below.
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.OutParameter) != global::PostSharp.Extensibility.MulticastAttributes.Default && flag && (candidateParameter.Attributes & (ParameterAttributes.In | ParameterAttributes.Out)) == ParameterAttributes.Out)
        return true;
      // This is the complement of the out test among by-ref parameters, so each by-ref parameter
      // is either out or ref, never both.
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.RefParameter) != global::PostSharp.Extensibility.MulticastAttributes.Default && flag && (candidateParameter.Attributes & (ParameterAttributes.In | ParameterAttributes.Out)) != ParameterAttributes.Out)
        return true;
      return false;
    }
    /// <summary>
    /// Types are tested only for visibility and generation.
    /// </summary>
    public bool CompareTypeAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, TypeDefDeclaration candidateType)
    {
      if (acceptableAttributes == global::PostSharp.Extensibility.MulticastAttributes.All)
        return true;
      TypeAttributes attributes = candidateType.Attributes;
      TypeAttributes typeAttributes = attributes & TypeAttributes.VisibilityMask;
      // Top-level and nested visibilities are folded together: Internal matches NotPublic or
      // NestedAssembly, and Public matches Public or NestedPublic. NestedFamORAssem has all three
      // visibility bits set, which is why it is compared to VisibilityMask. Private matches only
      // NestedPrivate, because top-level types cannot be private.
      if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Internal) != global::PostSharp.Extensibility.MulticastAttributes.Default && (typeAttributes == TypeAttributes.NestedAssembly || typeAttributes == TypeAttributes.NotPublic) || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Public) != global::PostSharp.Extensibility.MulticastAttributes.Default && (typeAttributes == TypeAttributes.NestedPublic || typeAttributes == TypeAttributes.Public) || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalOrProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && typeAttributes == TypeAttributes.VisibilityMask || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.InternalAndProtected) != global::PostSharp.Extensibility.MulticastAttributes.Default && typeAttributes == TypeAttributes.NestedFamANDAssem || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Protected) != global::PostSharp.Extensibility.MulticastAttributes.Default && typeAttributes == TypeAttributes.NestedFamily || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.Private) != global::PostSharp.Extensibility.MulticastAttributes.Default && typeAttributes == TypeAttributes.NestedPrivate)
      {
        // The checker runs on the type itself after visibility matches; NotApplicable rejects it.
        ApplicabilityResult applicabilityResult = this.applicabilityChecker.GetApplicability(candidateType);
        if (applicabilityResult == ApplicabilityResult.NotApplicable)
          return false;
        if ((acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.UserGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.UserGenerated || (acceptableAttributes & global::PostSharp.Extensibility.MulticastAttributes.CompilerGenerated) != global::PostSharp.Extensibility.MulticastAttributes.Default && applicabilityResult == ApplicabilityResult.CompilerGenerated)
          return true;
      }
      return false;
    }
    /// <summary>
    /// An event is judged by the flags of its add accessor, but the generation check runs on the
    /// event declaration. An event with no add accessor is rejected, even when All is requested,
    /// because this return comes before the All shortcut.
    /// </summary>
    public bool CompareEventAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, EventDeclaration candidateEvent)
    {
      MethodDefDeclaration accessor = candidateEvent.GetAccessor(MethodSemantics.AddOn);
      if (accessor == null)
        return false;
      return this.CompareMemberAttributes(acceptableAttributes, accessor.Attributes, candidateEvent, false);
    }
    public bool ComparePropertyAttributes(global::PostSharp.Extensibility.MulticastAttributes acceptableAttributes, PropertyDeclaration candidateProperty)
    {
      // The getter is preferred and the setter is the fallback. A property with neither accessor
      // returns false, even for All.
      MethodDefDeclaration accessor = candidateProperty.GetAccessor(MethodSemantics.Getter) ?? candidateProperty.GetAccessor(MethodSemantics.Setter);
      if (accessor == null)
        return false;
      // Unlike events, the accessor itself is passed to the generation check, so the
      // classification comes from the getter or setter rather than from the property.
      return this.CompareMemberAttributes(acceptableAttributes, accessor.Attributes, accessor, false);
    }
  }
}
