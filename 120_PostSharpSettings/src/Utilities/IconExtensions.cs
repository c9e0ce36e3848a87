/*
 * Converts a System.Drawing icon into a WPF BitmapFrame by encoding it as PNG into memory and
 * decoding it back.
 */
#nullable enable
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace PostSharp.Settings.Utilities;

public static class IconExtensions {

        public static BitmapFrame ToBitmapFrame( this Icon icon ) {
        // Convert Icon to Bitmap
            using ( Bitmap iconBitmap = icon.ToBitmap() ) {
                using MemoryStream memoryStream = new();
                iconBitmap.Save(memoryStream, ImageFormat.Png);
                // Rewind so decoding starts at the PNG header; OnLoad reads the whole stream
                // before the using disposes it.
                memoryStream.Position = 0;

                // Create BitmapFrame from MemoryStream
              return BitmapFrame.Create(
                    memoryStream,
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);
        }
    }
}
