/*
 * Maps each accessor semantic of an introduced event or property to the data used to implement
 * that accessor.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations {
    using PostSharp.Sdk.CodeModel;
    using System.Collections.Generic;

    internal sealed class IntroduceMemberInfoDictionary : Dictionary<MethodSemanticDeclaration, IntroduceMemberInfo> {

        public IntroduceMemberInfoDictionary( int capacity ) : base(capacity) {
        }
    }
}
