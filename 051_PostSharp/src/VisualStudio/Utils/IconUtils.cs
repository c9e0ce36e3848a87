/*
 * Builds one shared 16x16 image list and maps declaration kinds and marker values to indexes into
 * it. The list holds seventeen base icons, each in eight variants. The variants for mask values 0
 * to 7 are stored one after another, so GetIconIndex can compute an index as icon times eight plus
 * mask. Marked variants are clones with small coloured squares painted on the bottom rows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Utils
{
    static class IconUtils
    {
        /// <summary>
        /// Built on the first call and returned afterwards; later calls ignore their container
        /// argument.
        /// </summary>
        static ImageList globalImageList;

        public static ImageList GetGlobalImageList( System.ComponentModel.IContainer container )
        {
            if (globalImageList != null)
                return globalImageList;

            // Magenta pixels in the source bitmaps are drawn as transparent.
            ImageList imageList = new ImageList(container) { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth24Bit, TransparentColor = Color.Magenta };
       
            Bitmap[] icons = new[] 
            {
                CommonImages.Empty,
                CommonImages.VSObject_Library,
                CommonImages.VSObject_Module,
                CommonImages.VSObject_Namespace,
                CommonImages.VSObject_Enum,
                CommonImages.VSObject_Interface,
                CommonImages.VSObject_Object,
                CommonImages.VSObject_Class,
                CommonImages.VSObject_Field,
                CommonImages.VSObject_Method,
                CommonImages.VSObject_Properties,
                CommonImages.VSObject_Event,
                CommonImages.VSObject_Type,
                CommonImages.VSObject_ValueType,
                CommonImages.VSObject_CSharpProject,
                CommonImages.VSObject_Operator,
                CommonImages.VSObject_Parameter
            };

            foreach (Bitmap i in icons)
            {
                // Each mask value from 0 to 7 is added in order, so within a group of eight the
                // position equals the mask value.
                for (int mask = 0; mask < 8; mask++)                
                    imageList.Images.Add( AddMasks(i, (IconMask) mask) );                
            }

            globalImageList = imageList;

            return imageList;
        }


        public static int GetIconIndex(GlobalIconIndex icon, IconMask mask)
        {
            // For example, icon value 2 with mask 3 gives 2 * 8 + 3 = 19.
            return ((int)icon * 8) + ((int)mask);
        }


        static Bitmap AddMasks(Bitmap bitmap, IconMask masks)
        {
            // The unmarked variant reuses the base bitmap itself; marked variants are drawn on a
            // clone so the base icon is left unchanged.
            if (masks == IconMask.None)
                return bitmap;
            else
            {
                Bitmap result = (Bitmap)bitmap.Clone();
                if ( (masks & IconMask.Red) != 0)
                    AddMask(result, 0, Color.Red);
                if ( (masks & IconMask.Green) != 0 )
                    AddMask(result, 6, Color.Green);
                if ( (masks & IconMask.Blue) != 0 )
                    AddMask(result, 12, Color.Blue);
                return result;
            }
        }

        /// <summary>
        /// Paints a 4x4 square over columns x to x+3 and rows 12 to 15, the bottom of a 16-pixel
        /// icon; red starts at column 0, green at 6 and blue at 12.
        /// </summary>
        static void AddMask(Bitmap bitmap, int x, Color color)
        {
            for (int i = x; i <= x + 3; i++)
                for (int l = 12; l <= 15; l++)
                    bitmap.SetPixel(i, l, color);
        }


        /// <summary>
        /// Accessors and constructors share the method icon, all types use the class icon, and any
        /// kind not listed falls back to the object icon.
        /// </summary>
        public static GlobalIconIndex SelectIcon(DeclarationKind declarationKind)
        {
            switch (declarationKind)
            {
                case DeclarationKind.Property:
                    return GlobalIconIndex.Property;

                case DeclarationKind.Event:
                    return GlobalIconIndex.Event;

                case DeclarationKind.Assembly:
                    return GlobalIconIndex.Assembly;

                case DeclarationKind.Field:
                    return GlobalIconIndex.Field;

                case DeclarationKind.Method:
                case DeclarationKind.Accessor:
                case DeclarationKind.Constructor:
                    return GlobalIconIndex.Method;

                case DeclarationKind.Operator:
                    return GlobalIconIndex.Operator;

                case DeclarationKind.Namespace:
                    return GlobalIconIndex.Namespace;

                case DeclarationKind.Type:
                    return GlobalIconIndex.Class;


                case DeclarationKind.Parameter:
                    return GlobalIconIndex.Parameter;
                
                default:
                    return GlobalIconIndex.Object;

            }
        }
    }
}
