/*
 * Tree node that keeps a base icon and recomputes its image whenever its icon mask changes. Nodes
 * built with a declaration use its full name as node name and tooltip, while the displayed text is
 * the given name. Both constructors start with the unmasked icon and an empty Effects list.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Utils;

    internal class CodeTreeNode : TreeNode
    {
        private readonly GlobalIconIndex icon;
        private IconMask mask;
        public DeclarationInfo Declaration { get; private set; }
        public List<object> Effects { get; private set; }

        public CodeTreeNode( Font normalFont, GlobalIconIndex icon, string name )
            : base( name, IconUtils.GetIconIndex( icon, IconMask.None ), IconUtils.GetIconIndex( icon, IconMask.None ) )
        {
            this.Effects = new List<object>();
            this.Name = name;
            this.icon = icon;
            this.NodeFont = normalFont;
        }

        /// <summary>
        /// Name, the key that TreeNodeCollection lookups use, is the declaration's full name, so
        /// the declaration must not be null.
        /// </summary>
        public CodeTreeNode( Font normalFont, GlobalIconIndex icon, string name, DeclarationInfo declaration )
            : base( name, IconUtils.GetIconIndex( icon, IconMask.None ), IconUtils.GetIconIndex( icon, IconMask.None ) )
        {
            this.Effects = new List<object>();
            this.Declaration = declaration;
            this.Name = declaration.FullName;
            this.icon = icon;
            this.ToolTipText = declaration.FullName;
            this.NodeFont = normalFont;
        }

        /// <summary>
        /// Setting the same mask again is ignored; otherwise both image indexes are recomputed from
        /// the stored base icon, so the node looks the same whether it is selected or not.
        /// </summary>
        public IconMask IconMask
        {
            get { return this.mask; }
            set
            {
                if ( this.mask == value )
                {
                    return;
                }

                this.mask = value;
                this.ImageIndex = IconUtils.GetIconIndex( this.icon, this.mask );
                this.SelectedImageIndex = this.ImageIndex;
            }
        }
    }
}
