/*
 * Holds GUID constants as const strings, which lets them be used in attribute arguments. The two
 * project-context values include braces and the others do not, which matters wherever they are
 * compared or parsed as text.
 */
namespace PostSharp.VisualStudio
{
    public sealed class Guids
    {
        public const string GuidToolWindowPersistanceString = "da6ea4cb-a0fb-49f3-803c-16ae710ac197";
        public const string GuidOutputWindowPaneString = "5c1ba137-0851-4943-91ea-74122cd74325";
        public const string GuidMarkerServiceString = "3c7fd7d2-a587-4b9e-bf79-04abbb99ca48";
        public const string GuidAspectLeftMarginMarker = "cf7a2d5b-cc2c-4de2-b702-73fd39bcab67";
        public const string GuidSolutionExistsString = "f1536ef8-92ec-443c-9ed7-fdadf150da82";
        public const string GuidNoSolutionString = "adfc4e64-0397-11d1-9f4e-00a0c911004f";

        public const string GuidCSharpProjectContext = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string GuidVBProjectContext = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";

        public Guids()
        {}

    }
}
