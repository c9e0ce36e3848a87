/*
 * Two categories; None is zero, so it is the default value.
 */
namespace PostSharp.VisualStudio.View.LearningHub
{
    internal enum LearningItemCategory
    {
        None,
        AreaOfInterest,
    }
}
