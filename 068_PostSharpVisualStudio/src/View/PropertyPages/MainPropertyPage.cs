/*
 * Defines a property page, identified by a fixed GUID, whose behaviour comes from the
 * ProjectPropertyPage base, which is given a new MainPropertyPane at construction.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [ThreadAffine]
    [Guid( Guid )]
    [Aggregatable]
    internal class MainPropertyPage : ProjectPropertyPage
    {
        /// <summary>
        /// Feeds the class's Guid attribute.
        /// </summary>
        public const string Guid = "DD6B15C8-CFBA-4B35-B3EE-6D135DF7E94D";

        public MainPropertyPage() : base( new MainPropertyPane() )
        {
        }
    }
}
