using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Information about the parameters of a prototype method.
    /// </summary>
    public sealed class MethodMappingInformation
    {
        private readonly string[] parameterNames;
        private readonly byte[] parameterIndividualInfos;

        private bool hasByRefParameter;
        private bool isStatic;

        /// <summary>
        /// Initializes a new <see cref="MethodMappingInformation"/> instance.
        /// </summary>
        /// <param name="prototypeMethodDef">Prototype method.</param>
        public MethodMappingInformation(MethodDefDeclaration prototypeMethodDef)
            : this(prototypeMethodDef, prototypeMethodDef.IsStatic, 0)
        {
        }

        private MethodMappingInformation(MethodDefDeclaration prototypeMethodDef, bool isStatic, int ignoredFirstParameters)
        {
            this.IsStatic = isStatic;
            this.IsRefReturn = prototypeMethodDef.ReturnParameter != null && prototypeMethodDef.ReturnParameter.ParameterType.IsByRef();

            this.parameterNames = new string[prototypeMethodDef.Parameters.Count - ignoredFirstParameters];
            this.parameterIndividualInfos = new byte[prototypeMethodDef.Parameters.Count - ignoredFirstParameters];

            for (var i = ignoredFirstParameters; i < prototypeMethodDef.Parameters.Count; i++)
            {
                var parameter = prototypeMethodDef.Parameters[i];

                this.parameterNames[i - ignoredFirstParameters] = parameter.Name;

                if ((bool)parameter.ParameterType.BelongsToClassification(TypeClassifications.ManagedPointer))
                {
                    this.HasByRefParameter = true;
                    this.parameterIndividualInfos[i - ignoredFirstParameters] = (parameter.Attributes & (ParameterAttributes.In | ParameterAttributes.Out)) == ParameterAttributes.Out ? (byte)1 : (byte)2;
                }
            }
        }

        /// <summary>
        /// Gets the name of a parameter of a given index.
        /// </summary>
        public string GetParameterName(int index)
        {
            return this.parameterNames[index];
        }

        /// <summary>
        /// Determines whether a given parameter is an 'out' parameter, i.e. a by-ref parameter marked as out only.
        /// </summary>
        public bool IsOutParameter(int index)
        {
            return this.parameterIndividualInfos[index] == 1;
        }

        /// <summary>
        /// Determines whether a given parameter is by-ref, either 'ref' or 'out'.
        /// </summary>
        public bool IsByRefParameter(int index)
        {
            return this.parameterIndividualInfos[index] != 0;
        }

        /// <summary>
        /// Gets the kind of a given parameter: by value, 'out' or 'ref'.
        /// </summary>
        public ParameterKind GetParameterKind(int index)
        {
            switch (this.parameterIndividualInfos[index])
            {
                case 1:
                    return ParameterKind.ByRefOut;
                case 2:
                    return ParameterKind.ByRefInOut;
                default:
                    return ParameterKind.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the method returns by reference.
        /// </summary>
        public bool IsRefReturn { get; private set; }

        /// <summary>
        /// Gets a value indicating whether there is at least one by-ref parameter.
        /// </summary>
        public bool HasByRefParameter
        {
            get { return this.hasByRefParameter; }
            private set { this.hasByRefParameter = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the source method is static.
        /// </summary>
        public bool IsStatic
        {
            get { return this.isStatic; }
            private set { this.isStatic = value; }
        }
    }
}
