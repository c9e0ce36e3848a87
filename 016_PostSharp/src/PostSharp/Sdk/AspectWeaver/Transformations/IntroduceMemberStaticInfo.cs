/*
 * Settings of one introduction fixed by the aspect: the handler method, the attribute whose
 * OverrideAction decides clashes with existing members, and the custom attributes to copy onto the
 * result.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations {
    using PostSharp.Aspects.Advices;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;
    using System.Collections.Generic;

    internal sealed class IntroduceMemberStaticInfo {
        public IntroduceMemberStaticInfo( MethodDefDeclaration handlerMethod, IntroduceMemberAttribute attribute, ICollection<CopyCustomAttributesInfo> copyCustomAttributesInfos )
       {
           this.Attribute = attribute;
           this.CopyCustomAttributeInfos = copyCustomAttributesInfos;
           this.HandlerMethod = handlerMethod;
       }

        public MethodDefDeclaration HandlerMethod { get; private set; }
        public IntroduceMemberAttribute Attribute { get; private set; }
        public ICollection<CopyCustomAttributesInfo> CopyCustomAttributeInfos { get; private set; }
    }
}
