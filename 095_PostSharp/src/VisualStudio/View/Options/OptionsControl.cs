/*
 * Base options page whose hooks are empty defaults that derived pages override; the composite page
 * passes each hook on to its children.
 */
using System;
using System.Windows.Forms;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public class OptionsControl : UserControl
    {
        /// <summary>
        /// The constructor is protected, so only derived pages can create one.
        /// </summary>
        protected OptionsControl()
        {
        }

        internal virtual string Caption { get { return ""; } }

        internal virtual void Initialize()
        {
        }

        protected override void OnLoad( EventArgs e )
        {
            base.OnLoad( e );
        }

        internal virtual void OnApply()
        {
        }

        internal virtual void OnActivated()
        {
        }

        internal virtual void OnClosed()
        {
        }
    }
}
