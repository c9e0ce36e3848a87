/*
 * Derives fonts and scale factors so WinForms controls match the Visual Studio dialog font and
 * monitor DPI, and maps declaration kinds to icons. InitializeAsync must finish before any font is
 * used: it reads the IDE dialog font through uiHostLocale and builds NormalFont, BoldFont and a
 * fixed design-time reference font. ApplyThemeAsync waits for that initialization, computes scale
 * factors with TryGetScale and then walks the control tree, assigning fonts and scaling positions
 * and, optionally, sizes. SelectIcon is static and independent of this state.
 */
namespace PostSharp.VisualStudio.View
{
    using System;
    using System.ComponentModel.Composition;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Imaging.Interop;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.PlatformUI;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Operations;
    using Microsoft.VisualStudio.TextManager.Interop;
    using PostSharp.Patterns.Model;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Services;
    using PostSharp.VisualStudio.Services.Locator;
    using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

    internal partial class ThemeService : AsyncInitializedObject, IThemeService
    {
        /// <summary>
        /// Reference font whose measured text size is the baseline that TryGetScale compares
        /// NormalFont against.
        /// </summary>
        [Reference] private Font designTimeFont;

        [Reference]
        private IUIHostLocale uiHostLocale { get; set; }

        [Reference]
        public Font NormalFont { get; private set; }

        [Reference]
        public Font BoldFont { get; private set; }

        /// <summary>
        /// Managed mirror of the Win32 LOGFONT layout, filled here so Font.FromLogFont can read it,
        /// including the 32-character face name.
        /// </summary>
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

            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 32 )] public string lfFaceName;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; it copies every field of the IDE dialog
        /// font into LOGFONT, then creates the normal and bold fonts.
        /// </summary>
        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            // GetDialogFont writes into the first element of a one-element array.
            UIDLGLOGFONT[] logFont = new UIDLGLOGFONT[1];
            this.uiHostLocale.GetDialogFont( logFont );

            // UIDLGLOGFONT holds the face name as an array of UTF-16 code units, so it is copied to a LOGFONT with a MarshalAs( UnmanagedType.ByValTStr, SizeConst = 32 ) face name.
            string faceName = new string( logFont[0].lfFaceName.Select( c => (char) c ).ToArray() );

            Font NormalFont;

            LOGFONT logFontEx = new LOGFONT()
            {
                lfHeight = logFont[0].lfHeight,
                lfWidth = logFont[0].lfWidth,
                lfEscapement = logFont[0].lfEscapement,
                lfOrientation = logFont[0].lfOrientation,
                lfWeight = logFont[0].lfWeight,
                lfItalic = logFont[0].lfItalic,
                lfUnderline = logFont[0].lfUnderline,
                lfStrikeOut = logFont[0].lfStrikeOut,
                lfCharSet = logFont[0].lfCharSet,
                lfOutPrecision = logFont[0].lfOutPrecision,
                lfClipPrecision = logFont[0].lfClipPrecision,
                lfQuality = logFont[0].lfQuality,
                lfPitchAndFamily = logFont[0].lfPitchAndFamily,
                lfFaceName = faceName
            };

            this.designTimeFont = new Font( "Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0 );
            NormalFont = Font.FromLogFont( logFontEx );
            // The bold font is derived from the normal font, so both share face and size.
            this.BoldFont = new Font( NormalFont, FontStyle.Bold );
            this.NormalFont = NormalFont;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Windows 8.1 is version 6.3; GetDpiForMonitor is only called at or above this version.
        /// </summary>
        private static readonly Version windows81Version = new Version( 6, 3, 0, 0 );

        private enum MONITOR_DPI_TYPE
        {
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2,
            MDT_DEFAULT = MDT_EFFECTIVE_DPI
        }

        [DllImport( "user32.dll" )]
        private static extern IntPtr MonitorFromWindow( IntPtr hwnd, uint dwFlags );

        [DllImport( "shcore.dll" )]
        private static extern IntPtr GetDpiForMonitor( IntPtr hmonitor, MONITOR_DPI_TYPE dpiType, out uint dpiX,
                                                       out uint dpiY );

        private const int LF_FACESIZE = 32, MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// Returns false, leaving both factors at 1, if no monitor is found or GetDpiForMonitor
        /// returns a nonzero HRESULT. Each factor multiplies the font ratio by DPI/96; for example,
        /// if NormalFont measures 120 px wide and the design-time font 100 px, themeScaleX is 1.2,
        /// and at 144 DPI scaleX is 1.2 × 144 / 96 = 1.8.
        /// </summary>
        public bool TryGetScale( IntPtr hWnd, out double scaleX, out double scaleY )
        {
            scaleX = 1;
            scaleY = 1;
            uint dpiX, dpiY;
            if ( Environment.OSVersion.Version >= windows81Version )
            {
                // MONITOR_DEFAULTTONEAREST picks the closest monitor when the window is not on any
                // monitor.
                var monitor = MonitorFromWindow( hWnd, MONITOR_DEFAULTTONEAREST );
                if ( monitor == IntPtr.Zero )
                {
                    return false;
                }
                else if ( GetDpiForMonitor( monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out dpiX, out dpiY ) != IntPtr.Zero )
                {
                    return false;
                }
            }
            else
            {
                // On earlier Windows versions the DPI part is treated as the 96 baseline, so only
                // the font ratio scales.
                dpiX = 96;
                dpiY = 96;
            }

            Size normal = GetFontSize( this.NormalFont );
            Size network = GetFontSize( this.designTimeFont );

            // Both fonts are measured on the same sample sentence, so this ratio reflects how much
            // larger the IDE font renders.
            float themeScaleX = (float) normal.Width / network.Width;
            float themeScaleY = (float) normal.Height / network.Height;

            scaleX = themeScaleX * dpiX / 96d;
            scaleY = themeScaleY * dpiY / 96d;


            return true;
        }

        private static Size GetFontSize( Font font )
        {
            return TextRenderer.MeasureText( "The lazy fox jumped over the brown dog.", font );
        }

        /// <summary>
        /// The result of TryGetScale is ignored; on failure the factors remain 1, so fonts still
        /// change while positions and sizes keep their values.
        /// </summary>
        public async Task ApplyThemeAsync( Control control, bool scaleDimension, CancellationToken cancellationToken )
        {
            await this.WhenInitializedAsync( cancellationToken );

            double scaleX;
            double scaleY;

            this.TryGetScale( control.Handle, out scaleX, out scaleY );

            ApplyTheme( control, scaleDimension, scaleX, scaleY );
        }

        /// <summary>
        /// Recurses through every child with the same factors; Left and Top are always scaled,
        /// Width and Height only when scaleDimension is true, and each result is truncated to an
        /// int.
        /// </summary>
        private void ApplyTheme( Control control, bool scaleDimension, double scaleX, double scaleY )
        {
            // Keeps boldness: a control whose current font is bold gets BoldFont, any other gets
            // NormalFont, losing other styles and face choices.
            control.Font = control.Font.Bold ? this.BoldFont : this.NormalFont;

            control.Left = (int) ( control.Left * scaleX );
            control.Top = (int) ( control.Top * scaleY );

            if ( scaleDimension )
            {
                control.Width = (int) ( control.Width * scaleX );
                control.Height = (int) ( control.Height * scaleY );
            }

            if ( control.HasChildren )
            {
                foreach ( Control child in control.Controls )
                {
                    this.ApplyTheme( child, scaleDimension, scaleX, scaleY );
                }
            }
        }

        /// <summary>
        /// Accessors and constructors share the method icon; any kind without a case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ImageMoniker SelectIcon( DeclarationKind declarationKind )
        {
            switch ( declarationKind )
            {
                case DeclarationKind.Property:
                    return ImageMonikers.Property;

                case DeclarationKind.Event:
                    return ImageMonikers.Event;

                case DeclarationKind.Assembly:
                    return ImageMonikers.Assembly;

                case DeclarationKind.Field:
                    return ImageMonikers.Field;

                case DeclarationKind.Method:
                case DeclarationKind.Accessor:
                case DeclarationKind.Constructor:
                    return ImageMonikers.Method;

                case DeclarationKind.Operator:
                    return ImageMonikers.Operator;

                case DeclarationKind.Namespace:
                    return ImageMonikers.Namespace;

                case DeclarationKind.Type:
                    return ImageMonikers.Class;

                case DeclarationKind.Parameter:
                    return ImageMonikers.Parameter;

                default:
                    throw new ArgumentOutOfRangeException( nameof(declarationKind) );
            }
        }
    }
}
