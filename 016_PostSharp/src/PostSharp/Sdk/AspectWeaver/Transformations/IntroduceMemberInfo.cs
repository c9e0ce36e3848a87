/*
 * Per-method introduction data: the method attributes to apply, an existing method the
 * introduction relates to, and the static settings the method came from.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations {
    using PostSharp.Sdk.CodeModel;
    using System.Reflection;

    internal sealed class IntroduceMemberInfo {
        public IntroduceMemberInfo( MethodAttributes attributes, MethodDefDeclaration existingMethod, IntroduceMemberStaticInfo staticInfo ) {
            this.Attributes = attributes;
            this.ExistingMethod = existingMethod;
            this.StaticInfo = staticInfo;
        }

        public MethodAttributes Attributes { get; private set; }
        public MethodDefDeclaration ExistingMethod { get; private set; }
        public IntroduceMemberStaticInfo StaticInfo { get; private set; }
    }
}
