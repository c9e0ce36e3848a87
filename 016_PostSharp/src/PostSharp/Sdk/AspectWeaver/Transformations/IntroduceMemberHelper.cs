/*
 * Records and follows chains of method redirections stored as tags on method declarations, each
 * link pairing a target method with the AspectWeaverInstance that created it.
 */
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal static class IntroduceMemberHelper
    {
        private static readonly TagId tagId =
            TagId.Register("5F17050D-08A3-4AF4-A891-6A1F02F94FB7");

        /// <summary>
        /// A redirection already set on source is moved onto target before source is pointed at
        /// target, so links form a chain with the newest first; any tag target already had is
        /// overwritten.
        /// </summary>
        public static void SetRedirection( MethodDefDeclaration source, MethodDefDeclaration target, AspectWeaverInstance aspectWeaverInstance )
        {
            ExceptionHelper.AssertArgumentNotNull( source, "source" );
            ExceptionHelper.AssertArgumentNotNull( target, "target" );
            
            Tuple<MethodDefDeclaration, AspectWeaverInstance>? prevRedirection =
                (Tuple<MethodDefDeclaration, AspectWeaverInstance>?) source.GetTag( tagId );
            if ( prevRedirection.HasValue )
                target.SetTag( tagId, prevRedirection );

            source.SetTag( tagId, new Tuple<MethodDefDeclaration, AspectWeaverInstance>( target, aspectWeaverInstance ) );
        }


        /// <summary>
        /// Walks the chain until a link made by aspectWeaverInstance is found, returning null at
        /// its end. Example: with source redirected to M1 by I1 and then to M2 by I2, a call with
        /// I1 reads M2, which does not match, moves to M2 and returns M1.
        /// </summary>
        public static MethodDefDeclaration GetRedirection( MethodDefDeclaration source, AspectWeaverInstance aspectWeaverInstance )
        {
            for( ; ; )
            {
                Tuple<MethodDefDeclaration, AspectWeaverInstance>? redirection =
                    (Tuple<MethodDefDeclaration, AspectWeaverInstance>?) source.GetTag( tagId );

                if ( !redirection.HasValue )
                    return null;
                else if ( redirection.Value.B == aspectWeaverInstance )
                    return redirection.Value.A;
                else
                    source = redirection.Value.A;
            }
        }
    }
}
