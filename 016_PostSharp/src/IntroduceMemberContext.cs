/*
 * Holds per-member records used during member introduction. Both records are keyed by method
 * semantic declarations. IntroduceMemberContext bundles the generic map, the advice properties and
 * the custom-attribute annotations to copy. AccessorInfo pairs access attributes and an existing
 * method definition with such a context. The two dictionary subclasses map a
 * MethodSemanticDeclaration to each kind of record and add only a capacity constructor. Every
 * setter is private, so the records do not change after construction.
 */
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;

internal sealed class IntroduceMemberContext
{
    private GenericMap genericContext;
    private IIntroduceMemberAdviceProperties properties;
    /// <summary>
    /// Stores the reference it is given without copying, so later changes to that collection show
    /// through this context.
    /// </summary>
    private ICollection<AnnotationValue2> attributesToCopyInfos;

    public IntroduceMemberContext(GenericMap genericContext, IIntroduceMemberAdviceProperties properties, ICollection<AnnotationValue2> copyCustomAttributesInfos)
    {
        this.properties = properties;
        this.attributesToCopyInfos = copyCustomAttributesInfos;
        this.genericContext = genericContext;
    }

    public GenericMap GenericContext
    {
        get { return this.genericContext; }
        private set { this.genericContext = value; }
    }

    public IIntroduceMemberAdviceProperties AdviceProperties
    {
        get { return this.properties; }
        private set { this.properties = value; }
    }
    public ICollection<AnnotationValue2> CopyCustomAttributesInfos
    {
        get { return this.attributesToCopyInfos; }
        private set { this.attributesToCopyInfos = value; }
    }
}


/// <summary>
/// Capacity only presizes the dictionary. Adding a duplicate key still throws, as with any
/// Dictionary.
/// </summary>
internal sealed class IntroduceMemberContextMap : Dictionary<MethodSemanticDeclaration, IntroduceMemberContext>
{
    public IntroduceMemberContextMap(int capacity)
        : base(capacity)
    {
    }
}

internal sealed class AccessorInfoMap : Dictionary<MethodSemanticDeclaration, AccessorInfo>
{
    public AccessorInfoMap(int capacity)
        : base(capacity)
    {
    }
}


internal sealed class AccessorInfo
{
    private MethodAttributes attributes;
    private MethodDefDeclaration existingMethod;
    /// <summary>
    /// Holds the context reference passed in, so several accessors can share one
    /// IntroduceMemberContext.
    /// </summary>
    private IntroduceMemberContext staticInfo;

    public AccessorInfo(MethodAttributes attributes, MethodDefDeclaration existingMethod, IntroduceMemberContext staticInfo)
    {
        this.attributes = attributes;
        this.existingMethod = existingMethod;
        this.staticInfo = staticInfo;
    }

    public MethodAttributes AccessAttributes
    {
        get { return this.attributes; }
        private set { this.attributes = value; }
    }

    public MethodDefDeclaration ExistingMethod
    {
        get { return this.existingMethod; }
        private set { this.existingMethod = value; }
    }
    public IntroduceMemberContext StaticInfo
    {
        get { return this.staticInfo; }
        private set { this.staticInfo = value; }
    }

}
