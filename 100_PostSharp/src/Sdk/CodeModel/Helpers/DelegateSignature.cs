/*
 * Describes a delegate's shape (return type, ordered parameters and generic parameters) as a
 * declaration owned by a module, with structural equality. Two signatures built separately compare
 * equal when their counts match, TypeComparer accepts their return and parameter types, parameter
 * attributes are identical and generic parameters match position by position. The hash leaves out
 * the return type and generic parameter details, so signatures that differ only there share a hash
 * code but are still told apart by Equals.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    public sealed class DelegateSignature : Declaration, IEquatable<DelegateSignature>
    {
        private readonly ParameterDeclarationCollection parameters;
        private readonly GenericParameterDeclarationCollection genericParameters;

        private ITypeSignature returnType;

        public DelegateSignature(ModuleDeclaration module)
        {
            // Parent and Module both point to the module; both collections are created with this
            // instance as their owner.
            this.Parent = module;
            this.Module = module;
            this.parameters = new ParameterDeclarationCollection(this, "parameters");
            this.genericParameters = new GenericParameterDeclarationCollection(this, "genericParameters");
            // Starts as void, so a new signature describes a delegate returning nothing until
            // ReturnType is set.
            this.returnType = module.Cache.GetIntrinsic(IntrinsicType.Void);
        }


        public ITypeSignature ReturnType
        {
            get { return this.returnType; }
            set { this.returnType = value; }
        }


        public ParameterDeclarationCollection Parameters
        {
            get { return this.parameters; }
        }

        public GenericParameterDeclarationCollection GenericParameters
        {
            get { return genericParameters; }
        }


        public override int GetHashCode()
        {
            // Example: with two parameters and no generic parameters the hash starts from
            // CombineHashCodes(2, 0), then folds in each parameter's canonical type hash and its
            // attribute bits, in parameter order.
            int output = HashCodeHelper.CombineHashCodes(this.parameters.Count, this.genericParameters.Count);
            for (int i = 0; i < this.parameters.Count; i++)
            {
                HashCodeHelper.CombineHashCodes(ref output, this.parameters[i].ParameterType.GetCanonicalHashCode());
                HashCodeHelper.CombineHashCodes(ref output, (int) this.parameters[i].Attributes);
            }

            return output;
        }


        public override bool Equals(object obj)
        {
            return this.Equals(obj as DelegateSignature);
        }


        public bool Equals(DelegateSignature other)
        {
            if (other == null)
                return false;

            // Counts are compared first because they are cheap and because the loops below index
            // both collections at the same positions.
            if (this.parameters.Count != other.parameters.Count)
                return false;

            if (this.genericParameters.Count != other.genericParameters.Count)
                return false;


            TypeComparer typeComparer = TypeComparer.GetInstance();
            if (!typeComparer.Equals(this.returnType, other.returnType))
                return false;

            for (int i = 0; i < this.parameters.Count; i++)
            {
                // Parameters must match position by position in both type and attribute bits, so
                // differing only in flags such as In or Out makes two signatures unequal.
                if (!typeComparer.Equals(this.parameters[i].ParameterType, other.parameters[i].ParameterType) ||
                    this.parameters[i].Attributes != other.parameters[i].Attributes)
                    return false;
            }

            for (int i = 0; i < this.genericParameters.Count; i++)
            {
                if (!this.genericParameters[i].Equals(other.genericParameters[i], true))
                    return false;
            }

            return true;
        }
    }
}
