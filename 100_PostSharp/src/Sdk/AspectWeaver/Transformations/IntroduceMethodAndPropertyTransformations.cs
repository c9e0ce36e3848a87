/*
 * Copies a method or a property from an aspect type into the target type of each aspect instance
 * during weaving. CreateInstance builds a nested instance object whose Implement receives the
 * target type, builds a generic context from the aspect type, and hands each method to
 * ImplementMethod from the base class. The method path asks TryGetIntroducedMethodInfo whether to
 * go on. The property path applies the configured override action to an existing property with the
 * same name and parameters, checks the DefaultMemberAttribute of the type for indexers, and then
 * either declares a new property or overrides the accessors of one the target type already
 * declares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.WeavingSymbols;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
  /// <summary>
  /// Introduces one method of the aspect type; the name of the source method is passed to the base
  /// transformation.
  /// </summary>
  internal class IntroduceMethodTransformation : IntroduceMemberTransformation
  {
    private readonly IntroduceMemberStaticInfo introduceMemberStaticInfo;
    private readonly MethodDefDeclaration sourceMethod;

    public IntroduceMethodTransformation( AspectWeaver parentAspectWeaver, MethodDefDeclaration sourceMethod, IntroduceMemberStaticInfo introduceMemberStaticInfo )
      : base( parentAspectWeaver, sourceMethod.Name)
    {
      this.sourceMethod = sourceMethod;
      this.introduceMemberStaticInfo = introduceMemberStaticInfo;
    }

    /// <summary>
    /// Each call creates a fresh instance bound to one aspect weaver instance; all such instances
    /// share the source method and static info of this transformation.
    /// </summary>
    public AspectWeaverTransformationInstance CreateInstance(
      AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
    {
      return new IntroduceMethodTransformationInstance( this, aspectWeaverInstance, symJoinPointAttributes );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
      return string.Format( CultureInfo.InvariantCulture, "Introduces method {0}", this.sourceMethod.Name );
    }

    #region IntroduceMethodTransformationInstance

    private class IntroduceMethodTransformationInstance : IntroduceMemberTransformationInstance
    {
      private readonly IntroduceMethodTransformation parent;

      public IntroduceMethodTransformationInstance(IntroduceMethodTransformation parent,
        AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes)
        : base(parent, aspectWeaverInstance, symJoinPointAttributes )
      {
        this.parent = parent;
      }
      public override void Implement(TransformationContext context)
      {
        // The target element of the context is cast to a type definition, so any other element
        // makes this cast throw.
        var targetType = (TypeDefDeclaration) context.TargetElement;

        var module = targetType.Module;

        // The generic context of the static info is translated into the target module, then
        // combined through Apply with a GenericMap built from the aspect type's generic context
        // and the source method's generic method parameters, each translated into the same module.
        var genericContext =
          parent.introduceMemberStaticInfo.GenericContext
            .Translate(module)
            .Apply(
              new GenericMap(
                module,
                this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None)
                          .Translate(module),
                this.parent.sourceMethod.GetGenericContext(GenericContextOptions.None)
                          .Translate(module)
                          .GetGenericMethodParameters()
                  ));

        var targetMethodInstance = new GenericMethodReference(this.parent.sourceMethod, genericContext);
        // Nothing is introduced when TryGetIntroducedMethodInfo declines or reports
        // noInheritAttribute.
        if (
          !this.TryGetIntroducedMethodInfo( targetType, targetMethodInstance, this.parent.introduceMemberStaticInfo, out var introduceMemberInfo, out var noInheritAttribute ) || noInheritAttribute )
        {
          return;
        }
        // Passes true here, whereas the property path passes false for each of its accessor
        // methods.
        this.ImplementMethod(context, targetType, targetMethodInstance, introduceMemberInfo, true);
      }
    }

    #endregion
  }

  /// <summary>
  /// Introduces one property of the aspect type with its accessors. parentIntroduceMemberStaticInfo
  /// governs the property itself, while membersIntroduceMemberStaticInfo is handed to
  /// GetMethodSemantics when the accessors are gathered.
  /// </summary>
  internal class IntroducePropertyTransformation : IntroduceMemberTransformation
  {
    private readonly PropertyDeclaration sourceProperty;
    private readonly IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo;
    private readonly IntroduceMemberStaticInfoDictionary membersIntroduceMemberStaticInfo;
    private readonly Assets assets;

    public IntroducePropertyTransformation( AspectWeaver parentAspectWeaver, PropertyDeclaration sourceProperty, IntroduceMemberStaticInfo parentIntroduceMemberStaticInfo, IntroduceMemberStaticInfoDictionary membersIntroduceMemberStaticInfo )
      : base( parentAspectWeaver, sourceProperty.Name)
    {
      this.sourceProperty = sourceProperty;
      this.parentIntroduceMemberStaticInfo = parentIntroduceMemberStaticInfo;
      this.membersIntroduceMemberStaticInfo = membersIntroduceMemberStaticInfo;

      // Assets comes from the module cache through GetItem, with the lambda building it for the
      // project's module.
      var module = AspectInfrastructureTask.Project.Module;
      this.assets = module.Cache.GetItem( () => new Assets( module ) );
    }

    public AspectWeaverTransformationInstance CreateInstance(
      AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
    {
      return new IntroducePropertyTransformationInstance( this, aspectWeaverInstance, symJoinPointAttributes );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
      return string.Format( CultureInfo.InvariantCulture, "Introduces property {0}", this.sourceProperty.Name );
    }

    #region IntroducePropertyTransformationInstance

    private class IntroducePropertyTransformationInstance : IntroduceMemberTransformationInstance
    {
      private readonly IntroducePropertyTransformation parent;

      public IntroducePropertyTransformationInstance(IntroducePropertyTransformation parent,
        AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes)
        : base(parent, aspectWeaverInstance, symJoinPointAttributes )
      {
        this.parent = parent;
      }

      public override void Implement(TransformationContext context)
      {
        // Implement a single instance of the property.

        var targetType = (TypeDefDeclaration) context.TargetElement;

        // Apply the proper generic context.        
        var targetGenericContext =
          this.parent.parentIntroduceMemberStaticInfo.GenericContext.Apply(
            this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None));

        // Without generic arguments to apply, the source signature is reused as is. Otherwise each
        // parameter type and the property type are mapped, so the lookup below compares against
        // the signature as it will appear in the target.
        var sourceProperty = this.parent.sourceProperty;
        IList<ITypeSignature> targetParameters;
        ITypeSignature targetPropertyType;
        if ( targetGenericContext.IsEmpty )
        {
          targetParameters = sourceProperty.Parameters;
          targetPropertyType = sourceProperty.PropertyType;
        }
        else
        {
          targetParameters = new ITypeSignature[sourceProperty.Parameters.Count];
          for ( var i = 0; i < targetParameters.Count; i++ )
          {
            targetParameters[i] = sourceProperty.Parameters[i].MapGenericArguments( targetGenericContext );
          }

          targetPropertyType = sourceProperty.PropertyType.MapGenericArguments( targetGenericContext );
        }

        // Check whether the intended property already exists.

        var targetProperty = targetType.FindProperty( sourceProperty.Name, targetParameters );

        // The override action decides what happens when the target type, or a type it inherits
        // from, already has a property with this name and these parameter types.
        var overrideAction = this.parent.parentIntroduceMemberStaticInfo.Properties.OverrideAction;

        if (targetProperty != null)
        {
          // The property already exists.

          switch (overrideAction)
          {
            // Ignore leaves the existing property untouched and introduces nothing.
            case MemberOverrideAction.Ignore:
              return;
            // Fail reports LA0060 on the existing property, naming the property, the target type
            // and the declaring type.
            case MemberOverrideAction.Fail:
              AspectWeaverMessageSource.Instance.Write(targetProperty.Property, SeverityType.Error, "LA0060", new object[] { sourceProperty.Name, targetType, targetProperty.Property.DeclaringType } );
              return;
            default:
              // Other actions require the existing property's type to equal the mapped type. On a
              // mismatch, OverrideOrIgnore returns silently and every other action reports LA0063.
              var targetMemberType = targetProperty.GetPropertyType(targetType);
              if ( !targetMemberType.Equals( targetPropertyType ) )
              {
                // The property signatures are not compatible.
                if ( overrideAction != MemberOverrideAction.OverrideOrIgnore )
                {
                  AspectWeaverMessageSource.Instance.Write(targetProperty.Property, SeverityType.Error, "LA0063", new object[] { sourceProperty.Name, targetType, targetProperty.Property.DeclaringType });
                }

                return;
              }

              break;
          }
        }


        // Get methods from the introduced property, and maybe inherit from the original property.
        var methodSemantics = this.GetMethodSemantics( targetType, sourceProperty, targetGenericContext, this.parent.membersIntroduceMemberStaticInfo );
        // A null result from GetMethodSemantics stops the introduction; otherwise each source
        // accessor is paired with the info that ImplementMethod later receives.
        if (methodSemantics == null)
        {
          return;
        }



        // Determine whether we can call DefaultMemberAttribute constructor with the property name.
        bool addDefaultMemberAttribute = false;
        // An indexer needs a DefaultMemberAttribute on its type naming it. If one names another
        // member, Fail and OverrideOrFail report LA0089, and other actions skip the indexer with a
        // trace line. If none exists, one is added after the property is created; the same name
        // needs nothing.
        if (sourceProperty.Parameters.Count > 0)
        {
          var defaultMemberAttributeType = this.parent.assets.DefaultMemberAttribute;
          var existingAttribute = targetType.CustomAttributes.GetOneByType( defaultMemberAttributeType );
          if ( existingAttribute != null )
          {
            // There is already a DefaultMemberAttribute
            var runtimeAttribute = CustomAttributeHelper.ConstructRuntimeObject<DefaultMemberAttribute>( existingAttribute );
            if (sourceProperty.Name != runtimeAttribute.MemberName)
            {
              if ( overrideAction == MemberOverrideAction.Fail ||
                   overrideAction == MemberOverrideAction.OverrideOrFail )
              {
                AspectWeaverMessageSource.Instance.Write(
                  sourceProperty,
                  SeverityType.Error,
                  "LA0089",
                  new object[]
                    {
                      sourceProperty.Name,
                      targetType,
                      runtimeAttribute.MemberName,
                      overrideAction
                    } );
             
                return;
              }
              else
              {
                CoreTrace.AspectWeaver?.WriteLine(
                  "IntroduceMember: DefaultMemberAttribute points to a member with different name - the indexer from {0} will not be introduced.",
                  this.parent.sourceProperty.Parent.Name );
                return;
              }
            }
          }
          else
          {
            addDefaultMemberAttribute = true;
          }
        }

        // A new property is declared when none exists or the existing one is inherited. Only a
        // property declared in the target type itself is overridden in place.
        if ( targetProperty == null || !ReferenceEquals( targetProperty.Property.DeclaringType, targetType ) )
        {
          // Introduce new property in the target type.

          if (context.MustAddSymJoinPoint)
          {
            // The join point description comes from the attributes when set, otherwise from
            // whether the property is new or replaces an inherited one.
            if (this.SymJoinPointAttributes.Description != null)
            {
              this.AddSymJoinPoint(context);
            }
            else if (targetProperty == null)
            {
              this.AddSymJoinPoint(context, "Introduces property " + sourceProperty.Name);
            }
            else
            {
              this.AddSymJoinPoint(context, "Overrides property " + sourceProperty.Name);
            }
          }

          // Attributes are copied from the source, while the type and parameters are set only
          // after the property has been added to the target type.
          var newProperty = new PropertyDeclaration
          {
            Name = sourceProperty.Name,
            CallingConvention = CallingConvention.Default,
            Attributes = sourceProperty.Attributes
          };

          // Add the new property to the target type.
          targetType.Properties.Add(newProperty);

          if (sourceProperty.DefaultValue != null)
          {
            // The default value is cloned for the module of the new property.
            newProperty.DefaultValue = sourceProperty.DefaultValue.Clone(newProperty.Module);
          }

          // Each type is first translated into the module of the new property and then mapped with
          // the generic context computed above.
          newProperty.PropertyType = sourceProperty.PropertyType.TranslateType( newProperty.Module ).MapGenericArguments( targetGenericContext );
          newProperty.Parameters.Capacity = sourceProperty.Parameters.Count;

          foreach (var parameter in sourceProperty.Parameters)
          {
            newProperty.Parameters.Add(parameter.TranslateType(newProperty.Module).MapGenericArguments( targetGenericContext ));
          }

          // Each source accessor becomes a new method in the target type. It is attached to the
          // new property under the same semantic, and the semantic's custom attributes are cloned
          // onto it.
          foreach (var methodSemantic in methodSemantics)
          {
            // Introduce the property method.
            var newMethod = this.ImplementMethod(context, targetType, new GenericMethodReference(methodSemantic.Key.Method, targetGenericContext), methodSemantic.Value, false);

            // Add the method declaration in the property declaration.
            var newMethodSemantic = new MethodSemanticDeclaration(methodSemantic.Key.Semantic, newMethod);
            newProperty.Members.Add(newMethodSemantic);

            // Copy the custom attributes bound to the semantic.
            CollectionHelper.AddRangeClonedTo( methodSemantic.Key.CustomAttributes, newMethodSemantic.CustomAttributes, newProperty.Module );
          }

          // Attributes listed in the static info are copied onto the new property.
          CopyCustomAttributesHelper.CopyCustomAttributes(this.parent.parentIntroduceMemberStaticInfo.CopyCustomAttributeInfos, newProperty);

          if (addDefaultMemberAttribute)
          {
            var defaultMemberAttributeConstructor = this.parent.assets.DefaultMemberAttributeConstructor;
            var newAttribute = new CustomAttributeDeclaration(defaultMemberAttributeConstructor);
            newAttribute.ConstructorArguments.Capacity = 1;

            // The attribute's single constructor argument, memberName at position 0, is the
            // property name serialized as a string.
            var memberValuePair = new MemberValuePair(
              MemberKind.Parameter,
              0,
              "memberName",
              new SerializedValue(SerializationType.GetSerializationType(this.parent.assets.String), sourceProperty.Name));
            newAttribute.ConstructorArguments.Add(memberValuePair);

            targetType.CustomAttributes.Add(newAttribute);
          }

          // The new property gets the compiler-generated attributes, and the source's nullable
          // context is carried over as a nullable annotation.
          CompilerGeneratedAttributeHelper.AddAttributes(newProperty);
          NullableAttributeHelper.CopyNullableContextAsNullable( sourceProperty, newProperty );
        }
        else
        {
          // Override existing methods in the declaring type.

          foreach (var memberSemantic in methodSemantics)
          {
            // The accessors are implemented against the property already declared in the target
            // type, and no new property declaration is created.
            this.ImplementMethod(context, targetType, new GenericMethodReference(memberSemantic.Key.Method, targetGenericContext), memberSemantic.Value, false);
          }

          // Attributes from the static info go onto the existing property rather than a new one.
          CopyCustomAttributesHelper.CopyCustomAttributes(this.parent.parentIntroduceMemberStaticInfo.CopyCustomAttributeInfos, targetProperty.Property);
        }
      }
    }

    #endregion

    /// <summary>
    /// Handles in the module for the DefaultMemberAttribute(string) constructor, the
    /// DefaultMemberAttribute type and string, used when an indexer's attribute is checked or
    /// added.
    /// </summary>
    private sealed class Assets
    {
      public readonly IMethod DefaultMemberAttributeConstructor;
      public readonly IType DefaultMemberAttribute;
      public readonly IType String;

      public Assets( ModuleDeclaration module )
      {
        this.DefaultMemberAttributeConstructor =
          module.FindMethod(
            typeof (DefaultMemberAttribute).GetConstructor(new[] {typeof (string)}),
            BindingOptions.Default );

        this.DefaultMemberAttribute = module.FindType( typeof (DefaultMemberAttribute) ).ToType();

        this.String = module.FindType( typeof (string) ).ToType();
      }
    }
  }
}
