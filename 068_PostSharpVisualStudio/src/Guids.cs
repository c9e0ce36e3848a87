/*
 * Groups, as constants, the GUID strings used for the tool window, output pane, marker service,
 * margin marker, solution-state contexts and the C# and Visual Basic project contexts. Because
 * they are const, they can appear in attribute arguments.
 */
using System.Collections.Generic;

namespace PostSharp.VisualStudio
{
    // https://msdn.microsoft.com/en-us/library/dn913123.aspx
    public sealed class Guids
    {
        // https://msdn.microsoft.com/en-us/library/dn913114.aspx
        // https://msdn.microsoft.com/en-us/library/dn913128.aspx
        // "da6ea4cb-a0fb-49f3-803c-16ae710ac197"=label:PostSharp Error List
        public const string GuidToolWindowPersistanceString = "da6ea4cb-a0fb-49f3-803c-16ae710ac197";
        // https://msdn.microsoft.com/en-us/library/bb165360.aspx
        // {5c1ba137-0851-4943-91ea-74122cd74325}=label:PostSharp
        public const string GuidOutputWindowPaneString = "5c1ba137-0851-4943-91ea-74122cd74325";
        // "3c7fd7d2-a587-4b9e-bf79-04abbb99ca48"=label:Marker Service

        // https://msdn.microsoft.com/en-us/library/bb165671.aspx
        // https://msdn.microsoft.com/en-us/library/bb166441.aspx
        // https://msdn.microsoft.com/en-us/library/bb164691.aspx
        public const string GuidMarkerServiceString = "3c7fd7d2-a587-4b9e-bf79-04abbb99ca48";
        // PostSharp.Markup
        public const string GuidAspectLeftMarginMarker = "cf7a2d5b-cc2c-4de2-b702-73fd39bcab67";

        // https://msdn.microsoft.com/en-us/library/bb165171.aspx#overloadlist
        // "f1536ef8-92ec-443c-9ed7-fdadf150da82"=label:Solution (exists)
        // "adfc4e64-0397-11d1-9f4e-00a0c911004f"=label:Solution (doesn't exist)
        public const string GuidSolutionExistsString = "f1536ef8-92ec-443c-9ed7-fdadf150da82";
        public const string GuidNoSolutionString = "adfc4e64-0397-11d1-9f4e-00a0c911004f";

        /// <summary>
        /// Unlike the other constants, this value and the next keep their surrounding braces. Code
        /// that compares them as raw strings against bare GUIDs must allow for that. Parsing them
        /// into Guid values gives the same result either way, since Guid parsing accepts both
        /// forms.
        /// </summary>
        public const string GuidCSharpProjectContext = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string GuidVBProjectContext = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";

    }

}
