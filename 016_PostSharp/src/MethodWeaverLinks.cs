/*
 * Keeps a singly linked chain of (method, aspect weaver) links on MethodDefDeclaration objects,
 * stored in a tag, and finds the method a given weaver linked. LinkMethodTag pushes a link at the
 * head of the chain, and FindLinkedMethod walks it.
 */
using System;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;


internal static class MethodWeaverLinks
{
    static readonly TagId advicesAspectWeaverTag = TagId.Register( "5F17050D-08A3-4AF4-A891-6A1F02F94FB7" );

    /// <summary>
    /// Example: LinkMethodTag(m, a, W1) then LinkMethodTag(m, b, W2) gives m→(b,W2) and b→(a,W1),
    /// so FindLinkedMethod(m, W1) passes b and returns a.
    /// </summary>
    public static void LinkMethodTag( MethodDefDeclaration member, MethodDefDeclaration otherMember, AspectWeaverInstance otherAspectWeaver )
    {
        Tuple<MethodDefDeclaration, AspectWeaverInstance> oldTag = (Tuple<MethodDefDeclaration, AspectWeaverInstance>)member.GetTag( advicesAspectWeaverTag );
        if (oldTag != null)
        {
            otherMember.SetTag( advicesAspectWeaverTag, oldTag);
        }
        member.SetTag( advicesAspectWeaverTag, new Tuple<MethodDefDeclaration, AspectWeaverInstance>( otherMember, otherAspectWeaver) );
    }

    public static MethodDefDeclaration FindLinkedMethod( MethodDefDeclaration member, AspectWeaverInstance aspectWeaver )
    {
        MethodDefDeclaration currentMember = member;
        Tuple<MethodDefDeclaration, AspectWeaverInstance> tag;

        while ((tag = (Tuple<MethodDefDeclaration, AspectWeaverInstance>) currentMember.GetTag( advicesAspectWeaverTag )) != null)
        {
            // The object casts force a reference comparison.
            if ((object) tag.Item2 == (object) aspectWeaver)
                return tag.Item1;

            currentMember = tag.Item1;
        }

        return null;
    }
}
