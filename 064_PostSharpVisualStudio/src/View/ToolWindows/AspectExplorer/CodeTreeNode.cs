/*
 * Tree node for the Aspect Explorer that carries an optional declaration, a list of effects, and
 * an icon whose overlay mask can be changed after creation by recomputing the image index.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Utils;

    class CodeTreeNode : TreeNode
    {
        public DeclarationInfo Declaration { get; private set; }
        public List<object> Effects { get; private set; }

        readonly GlobalIconIndex icon;
        IconMask mask;

        /// <summary>
        /// Name is set to the full name here, but CodeTreeView.GetNode overwrites it with its
        /// lookup key after creating the node.
        /// </summary>
        public CodeTreeNode(Font normalFont, GlobalIconIndex icon, string name, DeclarationInfo declaration)
            : base(name, (int)IconUtils.GetIconIndex(icon, IconMask.None), (int)IconUtils.GetIconIndex(icon, IconMask.None))
        {
            this.Effects = new List<object>();
            this.Declaration = declaration;
            this.Name = declaration.FullName;
            this.icon = icon;
            this.ToolTipText = declaration.FullName;
            this.NodeFont = normalFont;
        }

        /// <summary>
        /// Used for grouping nodes; Declaration stays null, which CodeTreeNodeComparer ranks as
        /// priority 0.
        /// </summary>
        public CodeTreeNode(Font normalFont, GlobalIconIndex icon, string name)
            : base(name, (int)IconUtils.GetIconIndex(icon, IconMask.None), (int)IconUtils.GetIconIndex(icon, IconMask.None))
        {
            this.Effects = new List<object>();
            this.Name = name;
            this.icon = icon;
            this.NodeFont = normalFont;
        }

        public IconMask IconMask
        {
            get
            {
                return this.mask;
            }

            // An unchanged value returns early. Otherwise the index is recomputed from the
            // original icon, and the selected image is set to the same index so selecting the node
            // does not swap the picture.
            set
            {
                if (this.mask == value)
                    return;

                this.mask = value;
                this.ImageIndex = (int)IconUtils.GetIconIndex(this.icon, this.mask);
                this.SelectedImageIndex = this.ImageIndex;
            }
        }
    }
}
