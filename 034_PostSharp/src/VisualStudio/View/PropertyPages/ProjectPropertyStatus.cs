/*
 * Status of a project property value; Default is 0.
 */
namespace PostSharp.VisualStudio.View.PropertyPages;

enum ProjectPropertyStatus
{
    Default,
    Set,
    Indeterminate,
    Unmodified
}
