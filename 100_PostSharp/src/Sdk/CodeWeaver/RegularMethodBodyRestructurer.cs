using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Instance-based implementation of the <see cref="MethodBodyRestructurer.Restructure"/>
    /// method for all methods except constructors.
    /// </summary>
    internal sealed class RegularMethodBodyRestructurer : BaseMethodBodyRestructurer,
                                                 IMethodBodyRestructurer<IMethodBodyRestructureResult>
    {
        /// <summary>
        /// Creates a new <see cref="RegularMethodBodyRestructurer"/>.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="options"></param>
        public RegularMethodBodyRestructurer(MethodDefDeclaration method, MethodBodyRestructureOptions options)
            : base(method, options)
        {
            if (method.Name == ".ctor")
                throw new ArgumentException("Method must not be a constructor.", "method");
        }

        public IMethodBodyRestructureResult Restructure(InstructionWriter writer)
        {
            this.RestructureImpl(writer);
            return this;
        }
    }
}
