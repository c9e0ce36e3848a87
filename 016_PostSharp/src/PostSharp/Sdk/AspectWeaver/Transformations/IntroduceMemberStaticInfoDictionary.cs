/*
 * Maps each accessor semantic to its static introduction settings; event and property
 * transformations pass it to GetMethodSemantics.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations {
    using PostSharp.Sdk.CodeModel;
    using System.Collections.Generic;

    internal sealed class IntroduceMemberStaticInfoDictionary : Dictionary<MethodSemanticDeclaration, IntroduceMemberStaticInfo> {
        public IntroduceMemberStaticInfoDictionary( int capacity ) : base(capacity) {
        }
    }
}
