/*
 * Collects the advices (AdviceInfo) that share one group key and turns them into weaving
 * transformations. The parent calls AddAdvice once for each advice and then CompleteGroup.
 * CompleteGroup binds advice parameters, validates the group, adds up the weaving symbol
 * attributes and calls Initialize, but only when validation succeeds. Derived classes set
 * SupportsAdviceParameters before CompleteGroup runs and implement ProvideTransformations. Each
 * transformation they create goes through PrepareTransformation, which attaches the group's
 * dependencies. After validation, CaptureState gathers the runtime state of the parameter binding
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceGroup
    {
        /// <summary>
        /// These dependencies are added to every transformation passed to PrepareTransformation.
        /// </summary>
        private readonly AspectDependencyCollection dependencies = new AspectDependencyCollection();

        /// <summary>
        /// Holds the advices in the order AddAdvice received them, and Validate reports the first
        /// one as the group's location.
        /// </summary>
        private readonly List<AdviceInfo> managedAdvices = new List<AdviceInfo>();

        /// <summary>
        /// Created lazily by AddAdviceParameters and stays null when no advice parameter carries an
        /// AdviceParameterAttribute. Validate and CaptureState both check it for null. It is keyed
        /// by the attribute's runtime type, so all parameters with the same attribute type share
        /// one binding group.
        /// </summary>
        private Dictionary<Type, AdviceParameterBindingGroup> adviceParameterBindingGroups;
        private readonly AdviceTypeCache adviceTypeCache;

        /// <summary>
        /// Filled by AddLinesOfCodeAvoided from the group's advices after a successful validation.
        /// </summary>
        private SymJoinPointAttributes weavingSymbolAttributes;
        

        /// <summary>
        /// Value of the <see cref="GroupKey"/> property for this advice group.
        /// </summary>
        private string groupKey;

        private IAnnotationInstance masterAnnotation;
        
        private AdviceInfo masterAdvice;
        
        /// <summary>
        /// Parent <see cref="AdviceWeaver"/>, to be set by the parent.
        /// </summary>
        private AdviceWeaver adviceWeaver;
        
        /// <summary>
        /// Value of the <see cref="IsValid"/> property for this advice group.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Read by AddAdviceParameters, so derived classes must set it before CompleteGroup runs.
        /// </summary>
        private bool supportsAdviceParameters;


        protected AdviceGroup(AdviceWeaver parent )
        {
            this.AdviceWeaver = parent;
            ModuleDeclaration module = parent.AspectWeaver.Module;
            // The AdviceTypeCache is obtained through the module's cache, and the lambda builds a
            // new one when needed.
            this.adviceTypeCache = module.Cache.GetItem(() => new AdviceTypeCache(module) );
        }


        /// <summary>
        /// Gets the <see cref="AdviceGroup"/> key, which identifies uniquely this group inside the parent assembly.
        /// </summary>
        public string GroupKey
        {
            get { return this.groupKey; }
            private set { this.groupKey = value; }
        }


        public AspectDependencyCollection Dependencies
        {
            get { return this.dependencies;  }
        }


       


        public IReadOnlyList<AdviceInfo> Advices
        {
            get { return this.managedAdvices; }
        }


        public abstract void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder);

        /// <summary>
        /// Prepares a given transformation. This method should be called by children class
        /// before adding transformation to the <see cref="AspectWeaver"/>.
        /// </summary>
        /// <param name="transformation"></param>
        protected void PrepareTransformation(AspectWeaverTransformation transformation)
        {
            // The group's own dependency collection is added, so every transformation of the group
            // shares the same ordering constraints.
            transformation.Dependencies.Add(this.dependencies);
            if (this.MasterAdvice != null)
            {
                // Transformations are also tagged with the name of the master advice's target when
                // that target has a name; targets that do not implement INamed add no such
                // dependency.
                INamed namedDeclaration = this.MasterAdvice.TargetElement as INamed;
                if (namedDeclaration != null)
                {
                    transformation.Dependencies.Add(new ProvidedByAdviceDependency(namedDeclaration.Name));
                }
            }
        }

       

        /// <summary>
        /// Gets or sets the annotation that causes this advice to be created.
        /// </summary>
        [Obsolete("Use MasterAdvice")]
        public IAnnotationInstance MasterAnnotation
        {
            get { return this.masterAnnotation; }
            internal set { this.masterAnnotation = value; }
        }

        public AdviceInfo MasterAdvice
        {
            get { return this.masterAdvice; }
            internal set { this.masterAdvice = value; }
        }

        /// <summary>
        /// Gets the parent advice weaver.
        /// </summary>
        public AdviceWeaver AdviceWeaver
        {
            get { return this.adviceWeaver; }
            private set { this.adviceWeaver = value; }
        }


        /// <summary>
        /// Method called at the end of the first validation pass. This method checks that the group has a master advice
        /// and validates all advice parameter binding groups. Classes that override this method should call the
        /// base method <b>and</b> return <c>false</c> if the base method returned <c>false</c> <b>or</b> another validation
        /// issue has been found.
        /// </summary>
        /// <returns></returns>
        protected virtual bool Validate()
        {
            // A group needs a master advice. This branch reads Advices[0], so it relies on the
            // group holding at least one advice.
            if (this.MasterAdvice == null)
            {
                // LA0086 is written once at the first advice, and LA0050 is then written for each
                // advice in the group.
                SdkMessages.Messages.Write( this.Advices[0].Annotation, SeverityType.Error, "LA0086",
                           this.Advices[0].Annotation.Value.Constructor.DeclaringType, this.Advices[0].Annotation.TargetElement, this.GroupKey );

                foreach ( AdviceInfo advice in this.Advices )
                {
                    SdkMessages.Messages.Write(advice.Annotation, SeverityType.Error, "LA0050",
                                  this.GroupKey, advice.Annotation.TargetElement);
                }

                return false;
            }

            
           
            // Validate all advice parameter binding groups.
            if (this.adviceParameterBindingGroups != null)
            {
                foreach ( AdviceParameterBindingGroup group in this.adviceParameterBindingGroups.Values )
                {
                    // Validation stops at the first binding group that fails, so later groups are
                    // not checked.
                    if (!group.Validate())
                        return false;
                }
            }
            
            return true;
        }
        
        internal void CompleteGroup( string groupKey)
        {
            this.GroupKey = groupKey;

            foreach (AdviceInfo advice in this.managedAdvices)
            {
                // If one advice fails parameter binding, CompleteGroup returns at once. IsValid
                // then keeps its default of false, and neither Validate nor Initialize runs.
                if (!this.AddAdviceParameters( advice ))
                    return;
            }

            this.IsValid = this.Validate();

            if (this.IsValid)
            {
                // Symbol attributes are added up before Initialize, so derived classes can read
                // WeavingSymbolAttributes there.
                this.AddLinesOfCodeAvoided();
                this.Initialize();
            }
        }


        /// <summary>
        /// Gets a value indicating whether the current <see cref="AdviceGroup"/> has been
        /// validated successfully.
        /// </summary>
        public bool IsValid
        {
            get { return this.isValid; }
            private set { this.isValid = value; }
        }



        /// <summary>
        /// Method called after the <see cref="AdviceGroup.Validate"/>, when all advices are valid.
        /// </summary>
        protected virtual void Initialize()
        {
        }


        /// <summary>
        /// Returns false only when ValidateLegacyParameter rejects a parameter. Advices whose
        /// target is not a method have nothing to bind and return true. Every bound parameter is
        /// recorded both in the binding group for its attribute type and in the advice.
        /// </summary>
        private bool AddAdviceParameters( AdviceInfo adviceInfo )
        {
            // Only pointcuts with a defined signature and are bound to methods lead to advice parameters.
            MethodDefDeclaration methodDefDeclaration = adviceInfo.TargetElement as MethodDefDeclaration;
            if (methodDefDeclaration == null)
                return true;

            foreach ( ParameterDeclaration parameter in methodDefDeclaration.Parameters ) // No RemapParameters here.
            {
                AdviceParameterAttribute adviceParameterAttribute = null;
                CustomAttributeDeclaration adviceParameterCustomAttribute = null;

                
                // The attribute type found once per module is translated into the parameter's
                // module before the parameter's attributes are searched.
                foreach ( CustomAttributeDeclaration customAttribute in parameter.CustomAttributes.GetByTypeEnumerator((IType)this.adviceTypeCache.adviceParameterType.TranslateType(parameter.Module),true) )
                {
                    // A parameter may carry at most one advice parameter attribute; a second one
                    // causes an assertion failure.
                    if (adviceParameterAttribute != null)
                        throw new AssertionFailedException();

                    adviceParameterAttribute = (AdviceParameterAttribute)customAttribute.ConstructRuntimeObject();
                    adviceParameterCustomAttribute = customAttribute;
                }


                if (adviceParameterAttribute == null)
                {
                    // Handle here obsolete extensions.
                    if (this.SupportsAdviceParameters)
                    {
                        // When the group supports advice parameters, an unattributed parameter is
                        // accepted only at ordinal 0, where it is treated as the legacy argument.
                        // The base ValidateLegacyParameter throws, so derived groups that accept
                        // such a parameter must override it. When the group does not support
                        // advice parameters, unattributed parameters are skipped.
                        if (parameter.Ordinal == 0)
                        {
                            if (!this.ValidateLegacyParameter( adviceInfo, parameter ))
                                return false;

                            continue;
                        }
                        else
                        {
                            throw new AssertionFailedException();
                        }
                    }
                }
                else
                {
                    if (!this.SupportsAdviceParameters)
                        throw new AssertionFailedException();

                    if (adviceParameterBindingGroups == null)
                        adviceParameterBindingGroups = new Dictionary<Type, AdviceParameterBindingGroup>();

                    AdviceParameterBindingGroup group;
                    // The first parameter with a given attribute type creates the binding group
                    // through the factory. The factory is found from the attribute's declaring
                    // type, and later parameters reuse that group.
                    if (!adviceParameterBindingGroups.TryGetValue( adviceParameterAttribute.GetType(), out group ))
                    {
                        AdviceParameterBindingFactory factory = this.AdviceWeaver.AspectWeaver.AspectWeaverTask.ReferenceResolvers.GetAdviceParameterBindingFactory( adviceParameterCustomAttribute.Constructor.DeclaringType );

                        if (factory == null)
                            throw new AssertionFailedException();

                        group = factory.CreateGroup( this );
                        adviceParameterBindingGroups.Add( adviceParameterAttribute.GetType(), group );
                    }

                    AdviceParameterBinding binding = group.CreateInstance( adviceInfo, parameter, adviceParameterAttribute );
                    group.AddParameter( binding );
                    adviceInfo.AddParameterBinding( binding );
                }

            }

            return true;
        }



        protected bool SupportsAdviceParameters
        {
            get { return this.supportsAdviceParameters; }
            set { this.supportsAdviceParameters = value; }
        }

        internal AdviceParameterStateLoader CaptureState()
        {
            // With no binding groups, a default loader is returned.
            if (this.adviceParameterBindingGroups == null)
                return default(AdviceParameterStateLoader);


            Dictionary<Type, object> states = null;

            foreach ( KeyValuePair<Type, AdviceParameterBindingGroup> pair in this.adviceParameterBindingGroups )
            {
                object adviceParameterBindingGroupState = pair.Value.CreateState();
                if (adviceParameterBindingGroupState != null)
                {
                    // The dictionary is created only once some group returns a non-null state, so
                    // the loader receives null when no group has state. Groups whose state is null
                    // are left out.
                    if (states == null)
                        states = new Dictionary<Type, object>( this.adviceParameterBindingGroups.Count );

                    states.Add( pair.Key, adviceParameterBindingGroupState );
                }
            }

            return new AdviceParameterStateLoader( states );
        }




        /// <summary>
        /// Called by AddAdviceParameters for an unattributed first parameter when
        /// SupportsAdviceParameters is true. Returning false stops CompleteGroup.
        /// </summary>
        protected virtual bool ValidateLegacyParameter( AdviceInfo adviceInfo, ParameterDeclaration parameter )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the weaving symbol for a given <see cref="AdviceInfo" />.
        /// </summary>
        public SymJoinPointAttributes WeavingSymbolAttributes
        {
            get { return this.weavingSymbolAttributes; }
            set { this.weavingSymbolAttributes = value; }
        }

        /// <summary>
        /// For example, advices reporting 3, none and 5 lines of code avoided leave 8 on the group;
        /// if no advice reports a value, the group's value is not touched. Only the master advice
        /// may supply a Description; a description on any other advice writes LA0150 at that
        /// advice's target.
        /// </summary>
        private void AddLinesOfCodeAvoided()
        {
            foreach (AdviceInfo adviceInfo in this.Advices)
            {
                SymJoinPointAttributes adviceSymbolAttributes = adviceInfo.GetJoinPointAttributes();

                int? adviceLinesOfCodeAvoided = adviceSymbolAttributes.LinesOfCodeAvoided;
                if ( adviceLinesOfCodeAvoided.HasValue )
                    this.weavingSymbolAttributes.LinesOfCodeAvoided = this.weavingSymbolAttributes.LinesOfCodeAvoided.GetValueOrDefault() + adviceLinesOfCodeAvoided;

                if (adviceSymbolAttributes.Description != null)
                {
                    if (adviceInfo == this.MasterAdvice)
                    {
                        this.weavingSymbolAttributes.Description = adviceSymbolAttributes.Description;
                    }
                    else
                    {
                        SdkMessages.Messages.Write( (MessageLocation)adviceInfo.TargetElement, SeverityType.Error, "LA0150",
                                       adviceInfo.TargetElement );
                    }
                }
            }
        }

        /// <summary>
        /// Must be called before CompleteGroup, which binds and validates only the advices present
        /// at that time.
        /// </summary>
        internal void AddAdvice( AdviceInfo adviceInfo )
        {
            this.managedAdvices.Add( adviceInfo );
        }


        /// <summary>
        /// Holds the AdviceParameterAttribute type as found in the module that created the cache.
        /// </summary>
        private class AdviceTypeCache
        {
            public readonly IType adviceParameterType;

            public AdviceTypeCache( ModuleDeclaration module )
            {
                this.adviceParameterType = (IType)module.FindType( typeof(AdviceParameterAttribute) );
            }
        }
    }
}
