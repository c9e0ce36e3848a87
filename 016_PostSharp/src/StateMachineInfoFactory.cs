/*
 * Describes the state machine types a compiler generated for iterator and async methods, using the
 * field names "$State", "$Current" and "$Builder", the this-variable name "$VB$Me", and
 * "$VB$Local_" plus the parameter name for parameter fields. ProbeMethodBody checks a method for
 * IteratorStateMachineAttribute, takes the state machine type from that attribute and picks
 * Enumerator or Enumerable from the return type. CreateStateMachineInfo then builds the matching
 * info object for that kind. A per-module IteratorTypeCache holds the enumerator types used in the
 * return-type comparison. GetBackingField finds a property's field by an underscore prefix.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

internal class StateMachineInfoFactory : StateMachineInfoFactoryBase
{
   /// <summary>
   /// Iterator state machines have state and current-value fields but no method builder.
   /// </summary>
   private class IteratorStateMachineInfo : StateMachineInfo
   {
      public IteratorStateMachineInfo(StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef)
         : base(kind, publicMethod, stateMachineTypeDef)
      {
      }

      public override FieldDefDeclaration StateField
      {
         get { return this.StateMachineType.Fields.GetByName("$State"); }
      }

      public override FieldDefDeclaration AsyncMethodBuilderField
      {
         // Only async state machines carry a builder field, so asking for it on an Enumerator or
         // Enumerable kind throws.
         get { throw new NotSupportedException(); }
      }

      public override FieldDefDeclaration CurrentValueField
      {
         get { return this.StateMachineType.Fields.GetByName("$Current"); }
      }

      [SpecialName]
      internal override string GetThisVariableName()
      {
         return "$VB$Me";
      }

      internal override string GetParameterFieldName(ParameterDeclaration parameter)
      {
         // For example, a parameter named count maps to the field "$VB$Local_count".
         return string.Format("$VB$Local_{0}", parameter.Name);
      }
   }

   /// <summary>
   /// Async state machines have state and builder fields but no current-value field, so
   /// CurrentValueField throws.
   /// </summary>
   private class AsyncStateMachineInfo : StateMachineInfo
   {
      public AsyncStateMachineInfo(StateMachineKind kind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef)
         : base(kind, publicMethod, stateMachineTypeDef)
      {
      }

      public override FieldDefDeclaration StateField
      {
         get { return this.StateMachineType.Fields.GetByName("$State"); }
      }

      public override FieldDefDeclaration AsyncMethodBuilderField
      {
         get { return this.StateMachineType.Fields.GetByName("$Builder"); }
      }

      public override FieldDefDeclaration CurrentValueField
      {
         get { throw new NotSupportedException(); }
      }

      [SpecialName]
      internal override string GetThisVariableName()
      {
         return "$VB$Me";
      }

      internal override string GetParameterFieldName(ParameterDeclaration parameter)
      {
         return string.Format("$VB$Local_{0}", parameter.Name);
      }
   }
   
   /// <summary>
   /// Stored in the module cache through GetItem, so both types are resolved once per module, not
   /// on every probe.
   /// </summary>
   private class IteratorTypeCache
   {
      public readonly IType GenericEnumeratorType;
      public readonly IType EnumeratorType;

      public IteratorTypeCache(ModuleDeclaration module)
      {
         GenericEnumeratorType = (IType) module.Cache.GetType(typeof (IEnumerator<>));
         EnumeratorType = (IType) module.Cache.GetType(typeof (System.Collections.IEnumerator));
      }
   }

   protected override StateMachineInfo CreateStateMachineInfo(StateMachineKind kind, MethodDefDeclaration publicMethod,
      TypeDefDeclaration stateMachineTypeDef)
   {
      switch (kind)
      {
         case StateMachineKind.Enumerator:
         case StateMachineKind.Enumerable:
            return new IteratorStateMachineInfo(kind, publicMethod, stateMachineTypeDef);

         case StateMachineKind.Async:
            return new AsyncStateMachineInfo(kind, publicMethod, stateMachineTypeDef);

         default:
            // Any other kind, None included, fails here, so only kinds other than None should be
            // passed in.
            throw new AssertionFailedException(string.Format("Unknown state machine kind '{0}'.", kind));
      }
   }

   protected override StateMachineKind ProbeMethodBody(MethodDefDeclaration method, ref TypeDefDeclaration stateMachineTypeDef)
   {
      IteratorTypeCache info = method.Module.Cache.GetItem(() => new IteratorTypeCache(method.Module));

      // The method returns on the first matching attribute, so any later attributes are never
      // looked at.
      foreach (CustomAttributeDeclaration customAttribute in method.CustomAttributes)
      {
         if (customAttribute.Constructor.DeclaringType.Name.Equals("System.Runtime.CompilerServices.IteratorStateMachineAttribute", StringComparison.Ordinal))
         {
            // The attribute's first constructor argument is read as the state machine type's
            // signature.
            ITypeSignature stateMachineTypeSignature = (ITypeSignature)customAttribute.ConstructorArguments[0].Value.Value;
            stateMachineTypeDef = stateMachineTypeSignature.GetTypeDefinition();

            // Naking strips modifiers so that the comparisons below see the underlying type.
            ITypeSignature returnType = method.ReturnParameter.ParameterType.GetNakedType(TypeNakingOptions.IgnoreAll);
            GenericTypeInstanceTypeSignature genericReturnType = returnType as GenericTypeInstanceTypeSignature;
            if (genericReturnType != null)
            {
               // For example, IEnumerator<int> gives Enumerator, while IEnumerable<int> or any
               // other generic instance gives Enumerable.
               return genericReturnType.GenericDefinition.Equals(info.GenericEnumeratorType) ? StateMachineKind.Enumerator : StateMachineKind.Enumerable;
            }
            else
            {
               // The non-generic IEnumerator gives Enumerator, and every other non-generic return
               // type gives Enumerable.
               return returnType.Equals(info.EnumeratorType) ? StateMachineKind.Enumerator : StateMachineKind.Enumerable;
            }
         }
      }

      // When no attribute matches, stateMachineTypeDef is left as the caller passed it.
      return StateMachineKind.None;
   }

   public override System.Reflection.FieldInfo GetBackingField(PropertyInfo property)
   {
      // For example, property Count maps to field "_Count", which may be instance or static and
      // must be non-public; GetField returns null if no such field exists.
      return property.DeclaringType.GetField("_" + property.Name,
         BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic );
   }
}
