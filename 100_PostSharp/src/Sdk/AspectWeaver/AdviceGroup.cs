/*
 * Collects the advices that an AdviceWeaver placed under one grouping key and prepares them for
 * weaving. Once all advices are added, Initialize(string) records the key and binds each handler
 * parameter marked with an advice parameter attribute to a binding group obtained from a plug-in
 * factory. It then validates the group, and only a valid group merges weaving-symbol attributes
 * and runs the subclass hook. Subclasses choose whether parameter bindings are allowed and build
 * transformations, using PrepareTransformation to attach the group's dependencies. A single
 * dictionary of binding groups, keyed by attribute type, serves both validation and
 * CreateAdviceParameterBindingInstances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceGroup
    {
        private readonly Assets assets;
        /// <summary>
        /// Dependencies loaded for the advices' target declarations. AdviceWeaver.AddAdvice fills
        /// this collection, and PrepareTransformation copies it onto each transformation.
        /// </summary>
        private readonly AspectDependencyCollection dependencies = new AspectDependencyCollection();
        /// <summary>
        /// Holds one binding group per concrete advice parameter attribute type. It stays null
        /// until the first attributed parameter is found, and Validate and
        /// CreateAdviceParameterBindingInstances both check for that.
        /// </summary>
        private Dictionary<Type, AdviceParameterBindingGroup> parametersByType;
        private SymJoinPointAttributes symJoinPointAttributes;
        /// <summary>
        /// Advices in the order they were added.
        /// </summary>
        private readonly List<AdviceInfo> advices = new List<AdviceInfo>();


        private class Assets
        {
            public readonly IType AdviceParameterAttributeType;
            
            public Assets(ModuleDeclaration module)
            {
                this.AdviceParameterAttributeType = (IType) module.FindType(typeof(AdviceParameterAttribute));
            }
        }

        protected AdviceGroup(AdviceWeaver parent)
        {
            this.AdviceWeaver = parent;
            ModuleDeclaration module = parent.AspectWeaver.Module;
            // Resolves the AdviceParameterAttribute type through the module cache, as
            // AdviceArgsBuilder does for its own handles.
            this.assets = module.Cache.GetItem(() => new Assets(module));
        }

        /// <summary>
        /// Set by Initialize(string). For advices without a key, this holds the generated "__n" key
        /// from AdviceWeaver.AddAdvice.
        /// </summary>
        public string GroupKey { get; private set; }

        public AspectDependencyCollection Dependencies
        {
            get { return this.dependencies; }
        }

        public IReadOnlyList<AdviceInfo> Advices
        {
            get { return this.advices; }
        }
        public abstract void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                                                        AspectWeaverTransformationAdder adder);


        /// <summary>
        /// Adds all dependencies to the transformation that are in the charge of the 
        /// <see cref="AdviceGroup"/>.
        /// </summary>
        /// <param name="transformation"></param>
        protected void PrepareTransformation(AspectWeaverTransformation transformation)
        {
            // Set dependencies.
            transformation.Dependencies.Add(dependencies);

            // The master advice's name is added as a ProvidedByAdviceDependency, but only when its
            // target element is named. Otherwise only the collected dependencies are attached.
            if ( this.MasterAdvice != null )
            {
                INamed namedDeclaration = this.MasterAdvice.TargetElement as INamed;

                if ( namedDeclaration != null )
                {
                    transformation.Dependencies.Add( new ProvidedByAdviceDependency( namedDeclaration.Name ) );
                }
            }
        }


        /// <summary>
        /// Set by AdviceWeaver.AddAdvice when the grouping key marks an advice as master. If it is
        /// still null at validation, the group is rejected.
        /// </summary>
        public AdviceInfo MasterAdvice { get; internal set; }


        public AdviceWeaver AdviceWeaver { get; private set; }

        /// <summary>
        /// Performs validation of the current <see cref="AdviceGroup"/>. Validation can verify
        /// whether the right attributes is attached to the target member or if all the properties
        /// are set properly.
        /// </summary>
        /// <returns></returns>
        protected virtual bool Validate()
        {
            // A group without a master advice is rejected with error LA0086, reported against the
            // first advice's annotation. Indexing into Advices is possible because
            // AdviceWeaver.AddAdvice creates a group and adds an advice to it in the same step.
            if (this.MasterAdvice == null)
            {
                AspectWeaverMessageSource.Instance.Write(this.Advices[0].Annotation, SeverityType.Error,
                                          "LA0086",
                                          this.Advices[0].Annotation.Value.Constructor.DeclaringType,
                                          this.Advices[0].Annotation.TargetElement,
                                          GroupKey);
                return false;
            }

            if (this.parametersByType != null)
            {
                // Each binding group validates itself, and the first failure ends validation with
                // false.
                foreach (AdviceParameterBindingGroup group in this.parametersByType.Values)
                {
                    if (!@group.Validate())
                        return false;
                }
            }

            return true;
        }

        internal void Initialize(string groupingKey)
        {
            this.GroupKey = groupingKey;

            // If binding fails for any advice, the method returns at once. IsValid then keeps its
            // default of false, so AdviceWeaver.ProvideTransformations skips this group.
            foreach (AdviceInfo advice in this.advices)
            {
                if (!PopulateAdviceParameterBinding(advice))
                {
                    return;
                }
            }

            this.IsValid = this.Validate();

            // Symbol attributes are merged, and the subclass Initialize hook runs, only for a
            // group that passed validation.
            if (this.IsValid)
            {
                this.InitializeWeavingSymbolAttributes();
                this.Initialize();
            }
        }

        /// <summary>
        /// False until Initialize(string) completes validation successfully.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Called after validation; override this class to do any custmom initialization on <see cref="AdviceGroup"/>.
        /// </summary>
        protected virtual void Initialize()
        {
        }

        /// <summary>
        /// Enumerate all the <see cref="ParameterDeclaration"/> of the specified <paramref name="adviceInfo"/>
        /// instance and identify the <see cref="AdviceParameterAttribute"/> custom attribute for all 
        /// <see cref="ParameterDeclaration"/> instances.
        /// </summary>
        /// <param name="adviceInfo"></param>
        /// <returns></returns>
        private bool PopulateAdviceParameterBinding(AdviceInfo adviceInfo)
        {
            // An advice whose target is not a method definition has no parameters to bind, so it
            // passes.
            MethodDefDeclaration handlerMethodDef = adviceInfo.TargetElement as MethodDefDeclaration;

            if (handlerMethodDef == null)
                return true;

            foreach (ParameterDeclaration parameter in handlerMethodDef.Parameters)
            {
                AdviceParameterAttribute attribute = null;

                // Before matching, the AdviceParameterAttribute type is translated into the
                // parameter's own module.
                IEnumerator<CustomAttributeDeclaration> customAttributes = parameter.CustomAttributes.GetByTypeEnumerator((IType) this.assets.AdviceParameterAttributeType.TranslateType(parameter.Module), true);
                while (customAttributes.MoveNext())
                {
                    // A second matching attribute on the same parameter is an assertion failure,
                    // so each parameter binds through at most one attribute.
                    if (attribute != null)
                    {
                        throw new AssertionFailedException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "The advice parameter {0} in the advice method {1} can have only one attribute applied to it.",
                                parameter,
                                handlerMethodDef));
                    }

                   // The attribute is built as a runtime object so that its concrete type can
                   // select a binding group below.
                   attribute = (AdviceParameterAttribute) customAttributes.Current.ConstructRuntimeObject();

                }

                if (attribute == null)
                {
                    // No attribute was found
                    if (SupportsAdviceParameters)
                    {
                        // When bindings are supported, only the parameter with ordinal 0 may lack
                        // an attribute. That parameter goes to ValidateLegacyParameter, and any
                        // other unattributed parameter throws. When bindings are not supported,
                        // unattributed parameters are simply ignored.
                        if (parameter.Ordinal == 0)
                        {
                            if (!ValidateLegacyParameter(adviceInfo, parameter))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            throw new AssertionFailedException(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "The advice parameter {0} in the advice method {1} must have advice parameter attribute applied to it.",
                                    parameter,
                                    handlerMethodDef));    
                        }  
                    }
                }
                else
                {
                    // Found an attribute
                    if (!SupportsAdviceParameters)
                        throw new AssertionFailedException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "The advice method {0} does not support advice parameter bindings but it has parameter {1} marked with advice parameter attribute.",
                                handlerMethodDef,
                                parameter));

                    if (this.parametersByType == null)
                        this.parametersByType = new Dictionary<Type, AdviceParameterBindingGroup>();

                    AdviceParameterBindingGroup group;
                    // Groups are keyed by the attribute's runtime type, so attributed parameters
                    // of the same type share one binding group across all advices here. The
                    // plug-in factory, found by the declaring type of the matched attribute's
                    // constructor, is consulted only when a new group has to be created.
                    if (!this.parametersByType.TryGetValue(attribute.GetType(), out group))
                    {
                        AdviceParameterBindingFactory factory =
                            this.AdviceWeaver.AspectWeaver.AspectWeaverTask.PlugInManager.
                                GetAdviceParameterBindingFactory(
                                    customAttributes.Current.Constructor
                                        .DeclaringType);
                        if (factory == null)
                            throw new AssertionFailedException(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "The parameter {0} in the advice method {1} has unrecognized advice parameter attribute {2}.",
 parameter,
                                    handlerMethodDef,
                                    attribute.GetType()));

                         group = factory.CreateGroup(this);
                        this.parametersByType.Add(attribute.GetType(), group);
                    }

                    // The new binding is recorded both in its group and on the advice itself.
                    AdviceParameterBinding instance = group.CreateInstance(adviceInfo, parameter, attribute);
                    group.AddParameter(instance);
                    adviceInfo.AddParameter(instance);
                }
            }

            return true;
        }

        /// <summary>
        /// Chosen by subclasses. It selects which of the two parameter rules in
        /// PopulateAdviceParameterBinding applies.
        /// </summary>
        protected bool SupportsAdviceParameters { get; set; }

        /// <summary>
        /// Builds a new state bag on each call. Each binding group may return a state object, and
        /// only non-null states are stored, keyed by attribute type. With no binding groups, the
        /// parameterless bag is returned. If every group returns null, the bag receives a null
        /// dictionary.
        /// </summary>
        internal AdviceParameterBindingStateBag CreateAdviceParameterBindingInstances()
        {
            if (this.parametersByType == null)
                return new AdviceParameterBindingStateBag();

            Dictionary<Type, object> bags = null;

            foreach (var pair in parametersByType)
            {
                object state = pair.Value.CreateState();

                if (state != null)
                {
                    // The dictionary is allocated on the first non-null state and sized to the
                    // number of binding groups.
                    if (bags == null)
                        bags = new Dictionary<Type, object>(this.parametersByType.Count);

                    bags.Add(pair.Key, state);
                }
            }

            var stateBag = new AdviceParameterBindingStateBag(bags);
            return stateBag;
        }

        /// <summary>
        /// The base version throws, so a subclass that sets SupportsAdviceParameters and accepts an
        /// unattributed parameter at ordinal 0 must override this method.
        /// </summary>
        protected virtual bool ValidateLegacyParameter(AdviceInfo adviceInfo, ParameterDeclaration parameter)
        {
            throw new NotSupportedException();
        }

        public SymJoinPointAttributes WeavingSymbolAttributes
        {
            get { return symJoinPointAttributes; }
            set { this.symJoinPointAttributes = value; }
        }

        /// <summary>
        /// Adds each advice's LinesOfCodeAvoided into the group total. If the total starts unset,
        /// advices with 3, none and 2 give 5. A description is taken only from the master advice,
        /// and any other advice that carries one raises error LA0150 at its target.
        /// </summary>
        private void InitializeWeavingSymbolAttributes()
        {
            foreach (AdviceInfo advice in this.Advices)
            {
                SymJoinPointAttributes adviceSymAttributes = advice.SymAttributes;

                // Line of code avoided.
                if ( adviceSymAttributes.LinesOfCodeAvoided != null )
                {
                    // GetValueOrDefault treats an unset total as 0, and the advice's value is
                    // known to be non-null here.
                    this.symJoinPointAttributes.LinesOfCodeAvoided =
                        this.symJoinPointAttributes.LinesOfCodeAvoided.GetValueOrDefault() +
                        adviceSymAttributes.LinesOfCodeAvoided;
                }

                // Description.
                if ( adviceSymAttributes.Description != null )
                {
                    if ( advice == this.MasterAdvice )
                    {
                        this.symJoinPointAttributes.Description = adviceSymAttributes.Description;
                    }
                    else
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            advice.TargetElement,
                            SeverityType.Error,
                            "LA0150", advice.TargetElement );
                    }
                }

            }
        }

        /// <summary>
        /// Called by AdviceWeaver.AddAdvice, which creates the group first when needed.
        /// </summary>
        internal void AddAdvice(AdviceInfo adviceInfo)
        {
            this.advices.Add(adviceInfo);
        }
    }
}
