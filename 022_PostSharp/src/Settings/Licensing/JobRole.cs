/*
 * Job role choices; the multi-word members carry a Description attribute with spaced display text.
 */
using System.ComponentModel;

namespace PostSharp.Settings.Licensing
{
    internal enum JobRole
    {
        Developer,
        [Description( "Senior Developer" )] SeniorDeveloper,
        Architect,
        [Description( "Team Leader" )] TeamLeader,
        CxO,
        Student,
        Other
    }
}
