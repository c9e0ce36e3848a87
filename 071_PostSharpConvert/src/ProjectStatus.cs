/*
 * Lists the states a project passes through during conversion.
 */
using System;
using System.Xml.XPath;

namespace PostSharp.Convert
{
    enum ProjectStatus
    {
        Selected,
        Error,
        Completed
    }
}
