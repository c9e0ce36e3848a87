/*
 * Stores, on each method, a tag pairing a redirected method with the aspect weaver instance that
 * set it. These pairs form a chain through which a given instance's redirection can be found.
 */
using System;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    static class IntroduceMemberHelper
    {
        private static readonly TagId tagId = TagId.Register("5F17050D-08A3-4AF4-A891-6A1F02F94FB7");

        public static void SetRedirection(MethodDefDeclaration source, MethodDefDeclaration target, AspectWeaverInstance aspectWeaverInstance)
        {
            // Any existing link on source moves to target before source is overwritten, so the
            // chain is preserved: A→B (w1) followed by A→C (w2) leaves A→C (w2) and C→B (w1).
            Tuple<MethodDefDeclaration, AspectWeaverInstance> sourcePair = source.GetTag<Tuple<MethodDefDeclaration, AspectWeaverInstance>>(tagId);
            if (sourcePair != null)
                target.SetTag(tagId, sourcePair);

            source.SetTag(tagId, new Tuple<MethodDefDeclaration, AspectWeaverInstance>(target, aspectWeaverInstance));
        }

        public static MethodDefDeclaration GetRedirection(MethodDefDeclaration source, AspectWeaverInstance aspectWeaverInstance)
        {
            MethodDefDeclaration item = source;
            Tuple<MethodDefDeclaration, AspectWeaverInstance> pair;
            while ((pair = item.GetTag<Tuple<MethodDefDeclaration, AspectWeaverInstance>>(tagId)) != null)
            {
                // The instance is compared by reference; the first matching link wins, and null is
                // returned when the chain ends.
                if (ReferenceEquals(pair.Item2, aspectWeaverInstance))
                    return pair.Item1;

                item = pair.Item1;
            }
            return null;
        }
    }
}
