/*
 * Industry choices; Description attributes give display text for multi-word names and for the
 * differently cased HealthCare.
 */
using System.ComponentModel;

namespace PostSharp.Settings.Licensing
{
    internal enum Industry
    {
        [Description( "Software and Saas" )] SoftwareAndSaas,
        [Description( "Consulting and Custom Software" )] ConsultingAndCustomSoftware,
        Finance,
        Insurance,
        [Description( "Healthcare" )] HealthCare,
        Electronics,
        Transportation,
        Energy,
        Other
    }
}
