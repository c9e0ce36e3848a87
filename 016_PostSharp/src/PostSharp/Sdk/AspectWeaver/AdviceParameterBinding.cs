/*
 * Holds a group of advice parameter bindings per advice group, and each binding knows its advice,
 * its parameter and the attribute that selected it. A group validates the bindings added through
 * AddParameter in order and stops at the first failure. Subclasses supply CreateInstance and may
 * override the validation and emission hooks. In the base class those hooks accept everything and
 * emit nothing.
 */
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceParameterBindingGroup
    {
        public AdviceParameterBindingFactory Parent { get; private set; }

        public AdviceGroup AdviceGroup { get; private set; }

        /// <summary>
        /// Filled only through the internal AddParameter and exposed to callers as a read-only
        /// list.
        /// </summary>
        readonly List<AdviceParameterBinding> parameters = new List<AdviceParameterBinding>();

        public IReadOnlyList<AdviceParameterBinding> Parameters => parameters;

        protected AdviceParameterBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
        {

            this.AdviceGroup = adviceGroup;
            this.Parent = parent;
        }

        internal void AddParameter( AdviceParameterBinding binding )
        {
            parameters.Add( binding );
        }



        /// <summary>
        /// An empty group validates as true; otherwise the first binding returning false ends the
        /// check.
        /// </summary>
        public virtual bool Validate()
        {
            foreach ( var binding in this.parameters )
            {
                if ( !binding.Validate() )
                    return false;
            }

            return true;
        }

        public abstract AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute );

        /// <summary>
        /// Per-group state hook; the base returns null.
        /// </summary>
        public virtual object CreateState() => null;
    }


    public abstract class AdviceParameterBinding
    {

        public AdviceParameterBindingGroup Parent { get; private set; }


        public AdviceInfo AdviceInfo { get; private set; }

        public ParameterDeclaration Parameter { get; private set; }

        public AdviceParameterAttribute Attribute { get; private set; }


        protected AdviceParameterBinding( AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute )
        {
            this.Parent = parent;
            this.AdviceInfo = adviceInfo;
            this.Parameter = parameter;
            this.Attribute = attribute;
        }

        /// <summary>
        /// An unassignable type throws AssertionFailedException instead of returning false, after
        /// the parameter type is translated into the module of the type being checked.
        /// </summary>
        protected virtual bool VerifyParameterType ( ITypeSignature type)
        {
            if (!type.IsAssignableTo(this.Parameter.ParameterType.TranslateType(type.Module))) throw new AssertionFailedException();
            return true;
        }



        /// <summary>
        /// Emits nothing by default; subclasses push the argument value, as
        /// ThisAdviceParameterBinding does with the instance.
        /// </summary>
        public virtual void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
        {
            
        }

        public virtual bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Per-target check; overrides such as ThisAdviceParameterBinding call this first and stop
        /// if it fails.
        /// </summary>
        public virtual bool ValidateInstance( ref AdviceParameterBindingInstanceContext context )
        {
            return true;
        }


    }
}
