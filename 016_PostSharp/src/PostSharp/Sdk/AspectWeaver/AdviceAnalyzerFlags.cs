/*
 * Computes optimization flags for an advice method by taking the cached flags from
 * AdviceAnalyzer.GetCachedOptimizations and widening them with the bit masks given to the
 * constructor. An ignored advice also gets the ignore-args bit, and an ignore-args bit pulls in
 * every args-member bit. The two obsolete overloads route to the three-argument one with a null
 * weaver.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    public sealed class AdviceAnalyzerFlags
    {
        public AdviceAnalyzerFlags(
            long ignoreAllAdviceArgsMembersFlags,
            long ignoreAdviceArgsFlag,
            long ignoreAllFlags,
            long ignoreAdviceFlag,
            System.Type customAttributeType )
        {
            // The sealed-method check is on by default; unlike the masks, it can be changed after
            // construction.
            this.CheckMethodSealed = true;
            this.IgnoreAllAdviceArgsMembersFlags = ignoreAllAdviceArgsMembersFlags;
            this.CustomAttributeType = customAttributeType;
            this.IgnoreAdviceFlag = ignoreAdviceFlag;
            this.IgnoreAllFlags = ignoreAllFlags;
            this.IgnoreAdviceArgsFlag = ignoreAdviceArgsFlag;
        }

        public System.Type CustomAttributeType { get; private set; }
        public long IgnoreAllAdviceArgsMembersFlags { get; private set; }
        public long IgnoreAdviceArgsFlag { get; private set; }
        public long IgnoreAllFlags { get; private set; }
        public long IgnoreAdviceFlag { get; private set; }
        public bool CheckMethodSealed { get; set; }

        [ System.Obsolete ]
        public long GetOptimizations( MethodDefDeclaration method )
        {
            // A missing cached result turns into 0, so no optimization bits are reported.
            return GetOptimizations( method, true ).GetValueOrDefault();
        }

        [System.Obsolete]
        public long? GetOptimizations(MethodDefDeclaration method, bool warning)
        {
            // The cached lookup is called with a null weaver.
            return GetOptimizations( null, method, warning );
        }

        public long? GetOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method, bool warning = true )
        {
            long? returnedFlags = AdviceAnalyzer.GetCachedOptimizations( aspectWeaver, method, this.CustomAttributeType, warning );
			// When the cache has no flags, null is passed on unchanged and no masks are applied.
			if ( returnedFlags == null )
			{
				return null;
			}
			long flags = returnedFlags.GetValueOrDefault();

            // For example, with masks IgnoreAdvice=1, IgnoreAdviceArgs=2 and
            // IgnoreAllAdviceArgsMembers=12, cached flags 1 become 3 and then 15.
            if ( (flags & this.IgnoreAdviceFlag) != 0 )
            {
                // The advice is ignored, so we say that args are not used either.
                flags |= this.IgnoreAdviceArgsFlag;
            }
            else
            {
                // The sealed check runs only for advice that is not ignored.
                if ( this.CheckMethodSealed )
                    AdviceAnalyzer.CheckMethodSealed( method );
            }

            // This runs after the step above, so an ignored advice also receives the args-member
            // bits.
            if ( (flags & this.IgnoreAdviceArgsFlag) != 0 )
            {
                flags |= this.IgnoreAllAdviceArgsMembersFlags;
            }

            return flags;
        }
    }
}
