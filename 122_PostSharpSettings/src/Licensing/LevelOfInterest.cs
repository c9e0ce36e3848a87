/*
 * Levels of interest, each with display text attached through DescriptionAttribute.
 */
using System.ComponentModel;

namespace PostSharp.Settings.Licensing
{
    internal enum LevelOfInterest
    {
        [Description( "My company already uses PostSharp" )]
        AlreadyUsing,
        [Description( "I’m just curious" )]
        JustCurious,
        [Description( "I’m somewhat interested" )]
        SomewhatInterested,
        [Description( "I’m very interested" )]
        VeryInterested
    }
}
