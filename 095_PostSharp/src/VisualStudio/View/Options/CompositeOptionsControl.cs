/*
 * Hosts a vertical stack of child option controls, each paired by index with a header label, and
 * passes every lifecycle call (initialize, apply, activate, close) on to each child in list order.
 * Initialize first initializes the children, then places header and child pairs top to bottom from
 * their heights.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows.Forms;

namespace PostSharp.VisualStudio.View.Options
{
    [ThreadAffine]
    public class CompositeOptionsControl : OptionsControl
    {
        public CompositeOptionsControl()
        {
            this.InitializeComponent();
            this.Items = new AdvisableCollection<OptionsControl>();
            this.Headers = new AdvisableCollection<Label>();
        }

        [Child( IsParentSurrogate = true )]
        public AdvisableCollection<OptionsControl> Items { get; private set; }

        [Child( ItemsRelationship = RelationshipKind.Reference )]
        public AdvisableCollection<Label> Headers { get; private set; }

        internal virtual OptionsControl[] GetItems()
        {
            // Returns an empty array here; derived classes may override it.
            return new OptionsControl[0];
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CompositeOptionsControl
            // 
            this.AutoScroll = true;
            this.HScroll = false;
            this.Name = "CompositeOptionsControl";
            this.Size = new System.Drawing.Size( 400, 12 );
            this.ResumeLayout( false );

        }

        internal override void Initialize()
        {
            // Children are initialized before layout, so the heights read below are those after
            // each child's own Initialize.
            foreach ( OptionsControl item in this.Items )
                item.Initialize();

            // Example: a 13-high header goes at y=14, its item at y=31; a 100-high item puts the
            // next header at y=155.
            int height = 14;

            // Headers needs at least as many labels as Items, since both are indexed by i.
            for ( int i = 0; i < this.Items.Count; i++ )
            {
                this.Headers[i].Location = new System.Drawing.Point( 4, height );
                height += this.Headers[i].Height + 4;
                this.Items[i].Location = new System.Drawing.Point( 20, height );
                height += this.Items[i].Height + 24;
            }
        }

        internal override void OnApply()
        {
            foreach ( OptionsControl item in this.Items )
                item.OnApply();
        }

        internal override void OnActivated()
        {
            foreach ( OptionsControl item in this.Items )
                item.OnActivated();

        }

        internal override void OnClosed()
        {
            foreach ( OptionsControl item in this.Items )
                item.OnClosed();
        }

    }
}
