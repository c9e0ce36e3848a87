using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.User.Metrics;

internal class IntroduceInterfaceAdviceWeaver : GroupingAdviceWeaver
{
    #region Methods

    protected override void Initialize()
    {
        base.Initialize();
        this.RequiresRuntimeReflectionObject = false;

        if (!AspectWeaver.IsDesignTime())
            UsedFeatures.Set.AddIfAbsent("IntroduceInterfaceAdvice");
    }

    protected override AdviceGroupingKey GetGroupingKey(AdviceInfo advice)
    {
        return new AdviceGroupingKey("IntroduceInterfaceAdviceWeaver", true);
    }

    protected override AdviceGroup CreateAdviceGroup()
    {
        return new IntroduceInterfaceAdviceGroup(this);
    }
    #endregion

    private class IntroduceInterfaceAdviceGroup : AdviceGroup
    {
        #region Fields

        private IntroduceInterfaceTransform builder;
        private InterfaceIntroduction[] advicesInformation;

        #endregion

        public IntroduceInterfaceAdviceGroup( IntroduceInterfaceAdviceWeaver parent )
            : base(parent)
        {
        }


        protected override void Initialize()
        {
            base.Initialize();
            this.builder = new IntroduceInterfaceTransform(this.AdviceWeaver.AspectWeaver);
            this.PrepareTransformation(builder);

            // The runtime instance of the aspect is, in this case, not yet available, i.e. the aspect is only
            // a declarative instance. Therefore we cannot delay the inference of advice parameters and this method
            // must be called now.
            AspectWeaver aspectWeaver = this.AdviceWeaver.AspectWeaver;
            if (!aspectWeaver.AspectType.IsGenericDefinition)
                this.InferInterface(aspectWeaver.AspectType.Translate(aspectWeaver.AspectInfrastructureTask.Project.Module));
        }

        private void InferInterface( ITypeSignature aspectTypeSignature )
        {
            List<InterfaceIntroduction> localAdviceInformation =
                new List<InterfaceIntroduction>(this.Advices.Count);
            ModuleDeclaration module = this.AdviceWeaver.AspectWeaver.Module;

            foreach (AdviceInfo adviceInfo in this.Advices)
            {
                IIntroduceInterfaceAdviceProperties introduceInterfaceAttribute;
                if (adviceInfo.Annotation != null)
                {
                    var stationaryAttribute =
                        adviceInfo.Annotation.Value.ConstructRuntimeObject<IntroduceInterfaceAttribute>();
                    introduceInterfaceAttribute = stationaryAttribute;
                }
                else
                {
                    IntroduceInterfaceAdviceInstance stationaryAttribute
                        = (IntroduceInterfaceAdviceInstance)adviceInfo.AdviceInstance;
                    introduceInterfaceAttribute = stationaryAttribute;
                }

                ITypeSignature interfaceType =
                    module.FindType(introduceInterfaceAttribute.InterfaceType);

                // case 1: Generic interface definition, infer at compile time which port(s) should be introduced
                //         to the aspect target:
                if (interfaceType.IsGenericDefinition)
                {
                    // get all interfaces implemented by the aspect type
                    Set<ITypeSignature> interfaces =
                        InterfaceHelper.GetAllImplementedInterfaces(aspectTypeSignature);

                    bool anythingFound = false;

                    // find all interfaces of the same definition like ours
                    foreach (ITypeSignature implementedInterface in interfaces)
                    {
                        if (implementedInterface.GetTypeDefinition().Equals(interfaceType))
                        {
                            // instantiate the interface
                            localAdviceInformation.Add(new InterfaceIntroduction(
                                implementedInterface,
                                introduceInterfaceAttribute.IsProtected,
                                introduceInterfaceAttribute.OverrideAction,
                                introduceInterfaceAttribute.AncestorOverrideAction,
                                false));
                            anythingFound = true;
                        }
                    }

                    // if none of the interfaces found, let the user know the bad news.
                    if (!anythingFound)
                    {
                        SdkMessages.Messages.Write(this.AdviceWeaver.AspectWeaver.AspectType, SeverityType.Error, "LA0068", aspectTypeSignature, interfaceType);
                    }
                }
                // case 2: non-generic definition, just check whether the type supports the interface
                else if (!aspectTypeSignature.IsAssignableTo(interfaceType))
                {
                    SdkMessages.Messages.Write(this.AdviceWeaver.AspectWeaver.AspectType, SeverityType.Error, "LA0068", aspectTypeSignature, interfaceType);
                }
                else
                {
                    localAdviceInformation.Add(new InterfaceIntroduction(
                        interfaceType,
                        introduceInterfaceAttribute.IsProtected,
                        introduceInterfaceAttribute.OverrideAction,
                        introduceInterfaceAttribute.AncestorOverrideAction,
                        false));
                }
            }

            this.advicesInformation = localAdviceInformation.ToArray();
        }

        public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                                                    AspectWeaverTransformationAdder transformationAdder)
        {
            IType localType = aspectWeaverInstance.TargetElement.ParentType;

            if (localType == null)
            {
                SdkMessages.Messages.Write(aspectWeaverInstance.TargetElement, SeverityType.Error, "LA0088",
                              "IntroduceInterface", aspectWeaverInstance.TargetElement.GetTokenType(),
                              aspectWeaverInstance.TargetElement);
                return;
            }

            // We cannot provide interfaces attached to a static aspect. If the user tries, we have to explain
            // him that it's not possible.
            if (aspectWeaverInstance.AspectRuntimeInstanceField.IsStatic)
            {
                SdkMessages.Messages.Write(aspectWeaverInstance.TargetElement, SeverityType.Error, "LA0069",
                              aspectWeaverInstance.TargetElement, aspectWeaverInstance.AspectWeaver.AspectType);
                return;
            }

            // If we have encountered a provide-interface advice that was not realized as custom attributes
            // (therefore we do not yet know its contents in order to provide a concrete instance), we have to gather
            // the required information now.
            if (this.advicesInformation == null || this.AdviceWeaver.AspectWeaver.AspectType.IsGenericDefinition)
            {
                this.InferInterface( aspectWeaverInstance.AspectType );
            }
            

            transformationAdder.Add( (MetadataDeclaration) localType,
                this.builder.GetPortProvidersForInterface(aspectWeaverInstance, this.advicesInformation,
                aspectWeaverInstance.AspectRuntimeInstanceField.InstanceFieldCanonicalGenericInstance, this.WeavingSymbolAttributes),  AspectDependencyTarget.Type);
        }
    }
}
