/*
 * Builds Windows Forms fonts from the Visual Studio dialog font and uses them, with the monitor
 * DPI, to restyle and rescale whole control trees. It also loads themed 16x16 icon lists and maps
 * declaration kinds to icon positions. The constructor reads the dialog font once, and from it
 * creates the normal and bold fonts that every later ApplyTheme call uses. ApplyTheme works out
 * one scale pair for the root control and passes it down the tree. CreateImageList places each
 * GlobalIconIndex value at the list position equal to its number, which is why GetIconIndex can
 * simply cast.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Resources;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// Exported to MEF under its own type; MEF builds it through the constructor marked
    /// ImportingConstructor, which receives the service provider.
    /// </summary>
    [Export( typeof(ThemeService) ), Immutable]
    internal class ThemeService
    {
        [Reference]
        public Font NormalFont { get; private set; }

        [Reference]
        public Font BoldFont { get; private set; }

        /// <summary>
        /// Baseline used only by GetScale: measured text in NormalFont is compared against this
        /// font to get the font-driven part of the scale.
        /// </summary>
        [Reference]
        private readonly Font designTimeFont;

        private const int LF_FACESIZE = 32;
        /// <summary>
        /// Passed to MonitorFromWindow so that a window lying on no monitor still resolves to the
        /// nearest one.
        /// </summary>
        private const int MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// GetDpiForMonitor from shcore.dll is only called when the OS version is at least 6.3
        /// (Windows 8.1).
        /// </summary>
        private static readonly Version windows81Version = new Version( 6, 3, 0, 0 );

        [DllImport( "user32.dll" )]
        static extern IntPtr MonitorFromWindow( IntPtr hwnd, uint dwFlags );

        /// <summary>
        /// The return value is an HRESULT read as IntPtr; zero means success.
        /// </summary>
        [DllImport( "shcore.dll" )]
        static extern IntPtr GetDpiForMonitor( IntPtr hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY );

        [ImportingConstructor]
        public ThemeService( SVsServiceProvider serviceProvider )
        {
            // GetDialogFont fills the first element of a one-element array.
            IUIHostLocale hostLocale = (IUIHostLocale) serviceProvider.GetService( typeof(SUIHostLocale) );
            UIDLGLOGFONT[] dialogFont = new UIDLGLOGFONT[1];
            hostLocale.GetDialogFont( dialogFont );

            // The face name arrives as an array of 16-bit code units; each one is cast to char to
            // form the string.
            string faceName = new string( dialogFont[0].lfFaceName.Select( c => (char) c ).ToArray() );

            // UIDLGLOGFONT and LOGFONT are separate types, so the fields are copied one by one
            // into the struct that Font.FromLogFont marshals.
            LOGFONT logFont = new LOGFONT
                              {
                                  lfHeight = dialogFont[0].lfHeight,
                                  lfWidth = dialogFont[0].lfWidth,
                                  lfEscapement = dialogFont[0].lfEscapement,
                                  lfOrientation = dialogFont[0].lfOrientation,
                                  lfWeight = dialogFont[0].lfWeight,
                                  lfItalic = dialogFont[0].lfItalic,
                                  lfUnderline = dialogFont[0].lfUnderline,
                                  lfStrikeOut = dialogFont[0].lfStrikeOut,
                                  lfCharSet = dialogFont[0].lfCharSet,
                                  lfOutPrecision = dialogFont[0].lfOutPrecision,
                                  lfClipPrecision = dialogFont[0].lfClipPrecision,
                                  lfQuality = dialogFont[0].lfQuality,
                                  lfPitchAndFamily = dialogFont[0].lfPitchAndFamily,
                                  lfFaceName = faceName
                              };

            // Microsoft Sans Serif 8.25pt is the Windows Forms default control font, so it serves
            // as the design-time reference size.
            this.designTimeFont = new Font( "Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0 );
            this.NormalFont = Font.FromLogFont( logFont );
            // Derived from NormalFont, so it keeps the same face and size and only adds bold.
            this.BoldFont = new Font( this.NormalFont, FontStyle.Bold );
        }

        /// <summary>
        /// Both outputs start at 1. They stay there if monitor lookup or the DPI query fails, so in
        /// that case no scaling is applied at all.
        /// </summary>
        private void GetScale( Control control, out double scaleX, out double scaleY )
        {
            scaleX = 1;
            scaleY = 1;

            uint dpiX;
            uint dpiY;

            if ( Environment.OSVersion.Version >= windows81Version )
            {
                // Get the DPI scaling

                var monitor = MonitorFromWindow( control.Handle, MONITOR_DEFAULTTONEAREST );
                if ( monitor == IntPtr.Zero )
                {
                    return;
                }

                if ( GetDpiForMonitor( monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out dpiX, out dpiY ) != IntPtr.Zero )
                {
                    return;
                }
            }
            else
            {
                // Before Windows 8.1, 96 DPI is assumed, so dpi/96 is 1 and only the font ratio
                // counts.
                dpiX = 96;
                dpiY = 96;
            }

            // Both sizes come from the same fixed sentence, so their ratio reflects how much
            // larger the dialog font is than the baseline.
            var runtimeNormalFontSize = GetFontSize( this.NormalFont );
            var designTimeFontSize = GetFontSize( this.designTimeFont );

            // Get the scaling that was applied to the control by dotnet.
            var fontScaleX = (float) runtimeNormalFontSize.Width / designTimeFontSize.Width;
            var fontScaleY = (float) runtimeNormalFontSize.Height / designTimeFontSize.Height;

            // Combine both scalings.
            scaleX = fontScaleX * dpiX / 96.0;
            // Example: if text measures 264 wide in NormalFont and 240 in the baseline, fontScaleX
            // is 1.1; at 144 DPI scaleX = 1.1 * 144 / 96 = 1.65.
            scaleY = fontScaleY * dpiY / 96.0;
        }

        /// <summary>
        /// Measures a fixed sentence rather than a single character, so the width reflects an
        /// average over many glyphs.
        /// </summary>
        private static Size GetFontSize( Font font )
        {
            const string testString = "The lazy fox jumped over the brown dog.";

            return TextRenderer.MeasureText( testString, font );
        }

        /// <summary>
        /// The scale is computed once from the root control's monitor and applied to every
        /// descendant. Calling this twice on the same tree multiplies positions again.
        /// </summary>
        public void ApplyTheme( Control control, bool scaleDimension )
        {
            this.GetScale( control, out double scaleX, out double scaleY );
            this.ApplyTheme( control, scaleDimension, scaleX, scaleY );
        }

        private void ApplyTheme( Control control, bool scaleDimension, double scaleX, double scaleY )
        {
            // Only boldness survives. A bold control gets BoldFont and any other gets NormalFont,
            // so the control's earlier size or italic style is replaced.
            control.Font = control.Font.Bold ? this.BoldFont : this.NormalFont;

            // The cast truncates: Left 10 at scale 1.65 becomes 16.
            control.Left = (int) ( control.Left * scaleX );
            control.Top = (int) ( control.Top * scaleY );

            // When false, only positions move and sizes stay as designed.
            if ( scaleDimension )
            {
                control.Width = (int) ( control.Width * scaleX );
                control.Height = (int) ( control.Height * scaleY );
            }

            if ( control.HasChildren )
            {
                // Child coordinates are relative to their parent, so scaling every level by the
                // same factors keeps the layout proportional.
                foreach ( Control child in control.Controls )
                {
                    this.ApplyTheme( child, scaleDimension, scaleX, scaleY );
                }
            }
        }

        /// <summary>
        /// Only Light and Dark have bitmap resources; any other Theme value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [SuppressMessage( "ReSharper", "SwitchStatementMissingSomeCases" )]
        public ImageList CreateImageList( Control control, IContainer container, Theme theme )
        {
            ResourceManager bitmaps;
            switch ( theme )
            {
                case Theme.Light:
                    bitmaps = global::PostSharp.VisualStudio.Resources.Vs2012LightTheme.ResourceManager;
                    break;

                case Theme.Dark:
                    bitmaps = global::PostSharp.VisualStudio.Resources.Vs2012DarkTheme.ResourceManager;
                    break;

                default:
                    throw new ArgumentOutOfRangeException( nameof(theme) );
            }

            // Constructing with the container registers the list with it. Magenta pixels in the
            // bitmaps are drawn as transparent.
            ImageList list = new ImageList( container )
                             {
                                 ImageSize = new Size( 16, 16 ),
                                 ColorDepth = ColorDepth.Depth24Bit,
                                 TransparentColor = Color.Magenta
                             };

            // Slot 0 holds an empty image, so enum value 0 lines up with position 0.
            list.Images.Add( CommonImages.Empty );
            // Values 1 to 14 are appended in order, so value i lands at position i. Each resource
            // is looked up by the enum member name, and a missing bitmap throws
            // AssertionFailedException.
            for ( int i = 1; i < 15; i++ )
            {
                string name = Enum.GetName( typeof(GlobalIconIndex), i );

                var image = (Bitmap) bitmaps.GetObject( name );
                if ( image == null )
                {
                    throw new AssertionFailedException( $"Missing bitmap '{name}' in theme '{theme}'." );
                }

                list.Images.Add( image );
            }

            return list;
        }

        /// <summary>
        /// Valid only for lists built by CreateImageList, where an icon's enum value equals its
        /// position.
        /// </summary>
        public static int GetIconIndex( GlobalIconIndex icon )
        {
            return (int) icon;
        }

        /// <summary>
        /// Method, Accessor and Constructor share one icon, and every Type uses the class icon. Any
        /// other kind throws ArgumentOutOfRangeException.
        /// </summary>
        public static GlobalIconIndex SelectIcon( DeclarationKind declarationKind )
        {
            switch ( declarationKind )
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
                    throw new ArgumentOutOfRangeException( nameof(declarationKind) );
            }
        }

        /// <summary>
        /// Mirrors the Win32 LOGFONT layout field for field; sequential layout keeps that order
        /// when Font.FromLogFont marshals it.
        /// </summary>
        [SuppressMessage( "ReSharper", "StringLiteralTypo" )]
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        // ReSharper disable once NotAccessedField.Local
        // ReSharper disable once FieldCanBeMadeReadOnly.Local
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto )]
        private struct LOGFONT
        {
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;

            /// <summary>
            /// Marshaled as a fixed 32-character buffer, the Win32 face-name length.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 32 )]
            public string lfFaceName;
        }

        /// <summary>
        /// Selects which DPI GetDpiForMonitor reports; only the effective DPI is requested here.
        /// </summary>
        private enum MONITOR_DPI_TYPE
        {
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2,
            MDT_DEFAULT = MDT_EFFECTIVE_DPI
        }
    }
}
