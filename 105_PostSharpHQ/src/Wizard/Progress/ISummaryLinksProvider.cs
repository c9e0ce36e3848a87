/*
 * Supplies the summary links as a sequence of SummaryLink values.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.HQ.Wizard.Progress
{
    public interface ISummaryLinksProvider
    {
        IEnumerable<SummaryLink> GetLinks();
    }
}
