/*
 * Holds the three location-interception advice slots of one advice group and decides whether a
 * member is matched by any active advice.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal struct LocationInterceptionAdvices
    {
        public AdviceInstance Get;
        public AdviceInstance Set;
        public AdviceInstance OnInstanceInitialized;

        public AdviceGroup AdviceGroup;

        /// <summary>
        /// For a property: Get needs a getter; Set needs a setter or an auto-implemented property;
        /// OnInstanceInitialized needs an auto-implemented property. Any other member matches when
        /// Get or Set is active, or when OnInstanceInitialized is active and the member is not
        /// static. Example: a static non-property member with only OnInstanceInitialized active
        /// does not match.
        /// </summary>
        public bool AppliesToMember( IMember member, ICompilerAdapterService compilerAdapterService )
        {
            var property = member as PropertyDeclaration;
            bool matchesProperty = false;

            if ( property != null )
            {
                if ( property.Getter != null && this.Get.IsActive )
                    matchesProperty = true;

                if ( this.Set.IsActive )
                {
                    if ( property.Setter != null )
                    {
                        matchesProperty = true;
                    }
                    else if ( compilerAdapterService.IsAutoImplementedProperty( property ) )
                    {
                        matchesProperty = true;
                    }
                }

                if ( this.OnInstanceInitialized.IsActive )
                {
                    if ( compilerAdapterService.IsAutoImplementedProperty( property ) )
                    {
                        matchesProperty = true;
                    }
                }
            }
            else if ( this.Set.IsActive || this.Get.IsActive || (this.OnInstanceInitialized.IsActive && !member.IsStatic) )
            {
                matchesProperty = true;
            }


            return matchesProperty;
        }
    }
}
