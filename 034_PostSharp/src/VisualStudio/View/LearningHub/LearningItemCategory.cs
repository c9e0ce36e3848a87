/*
 * Learning item categories; AreaOfInterest carries a DescriptionAttribute holding its display
 * text.
 */
using System.ComponentModel;

namespace PostSharp.VisualStudio.View.LearningHub;

internal enum LearningItemCategory
{
    None,
    [Description("Assert System Behavior")]
    AreaOfInterest,

}
