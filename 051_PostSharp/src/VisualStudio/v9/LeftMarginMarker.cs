/*
 * Defines a text marker type that paints a thin light-steel-blue vertical bar in the editor's left
 * margin. It implements three Visual Studio interop interfaces: one for visual style, glyph
 * drawing and behaviour, one for a mergeable UI name and description, and one for high-colour
 * values. Methods return 0 (S_OK) except GetDefaultColors and GetColorData, which return a failure
 * HRESULT for queries they do not answer. MarkerTypeProvider.RegisterMarkers stores the text
 * manager's numeric ID for this marker in the static ID property.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IDrawingColor = System.Drawing.Color;
using IDrawingColorTranslator =
    System.Drawing.ColorTranslator;
using IDrawingGraphics = System.Drawing.Graphics;
using IDrawingSolidBrush = System.Drawing.SolidBrush;


namespace PostSharp.VisualStudio.v9
{
    [ExceptionHandler]
    internal class LeftMarginMarker :
      IVsPackageDefinedTextMarkerType,
      IVsMergeableUIItem,
      IVsHiColorItem
    {
        const string Name = "PostSharp Marker";
        const string Description = "PostSharp Marker";

        /// <summary>
        /// Registered marker type ID from the text manager. It stays at its default of 0 unless
        /// RegisterMarkers obtains one.
        /// </summary>
        public static int ID { get; internal set; }

        int IVsPackageDefinedTextMarkerType.GetVisualStyle(out uint pdwVisualFlags)
        {
            // Requests a border, colour shown at all times and a glyph in the selection margin.
            // DrawGlyphWithColors paints the glyph itself.
            pdwVisualFlags = (uint)(MARKERVISUAL.MV_BORDER |
              MARKERVISUAL.MV_COLOR_ALWAYS |
              MARKERVISUAL.MV_GLYPH |
              MARKERVISUAL.MV_SEL_MARGIN_GLYPH);
            return 0;
        }

        int IVsPackageDefinedTextMarkerType.GetDefaultColors(
          COLORINDEX[] piForeground,
          COLORINDEX[] piBackground)
        {
            // Returns a failure HRESULT (high bit set) and writes neither colour array.
            return unchecked((int)0x80000001);
        }

        int IVsPackageDefinedTextMarkerType.GetDefaultLineStyle(
          COLORINDEX[] piLineColor,
          LINESTYLE[] piLineIndex)
        {
            // Assumes the caller passes arrays with at least one element, since only index 0 is
            // written.
            piLineColor[0] = COLORINDEX.CI_LIGHTGRAY;
            piLineIndex[0] = LINESTYLE.LI_SOLID;
            return 0;
        }

        int IVsPackageDefinedTextMarkerType.GetDefaultFontFlags(
          out uint pdwFontFlags)
        {
            pdwFontFlags = (uint)FONTFLAGS.FF_BOLD;
            return 0;
        }

        int IVsPackageDefinedTextMarkerType.DrawGlyphWithColors(
          IntPtr hdc,
          RECT[] pRect,
          int iMarkerType,
          IVsTextMarkerColorSet pMarkerColors,
          uint dwGlyphDrawFlags,
          int iLineHeight)
        {
            // Draws a 2-pixel-wide bar over the full rectangle height, centred horizontally.
            // Example: left 0 and right 16 give width 16 and x = 0 + 14 / 2 = 7, so the bar covers
            // pixels 7 and 8. Integer division means an odd width puts the bar half a pixel left
            // of centre.
            RECT rect = pRect[0];
            int width = rect.right - rect.left;
            // The using blocks dispose the Graphics and brush before returning, releasing the GDI+
            // objects wrapped around the caller's device context.
            using (IDrawingGraphics g = IDrawingGraphics.FromHdc(hdc))
            {
                using (IDrawingSolidBrush brush =
                  new IDrawingSolidBrush(IDrawingColor.LightSteelBlue))
                {
                    g.FillRectangle(
                      brush,
                      rect.left + ((width - 2) / 2),
                      rect.top,
                      2,
                      rect.bottom - rect.top);
                }
            }
            return 0;
        }

        int IVsPackageDefinedTextMarkerType.GetBehaviorFlags(out uint pdwFlags)
        {
            // Combines edge-tracking flags, which control how the span's boundaries follow edits
            // at its ends, with foreground inheritance.
            pdwFlags = (uint)(MARKERBEHAVIORFLAGS.MB_LEFTEDGE_LEFTTRACK |
              MARKERBEHAVIORFLAGS.MB_RIGHTEDGE_RIGHTTRACK |
              MARKERBEHAVIORFLAGS.MB_INHERIT_FOREGROUND);
            return 0;
        }

        int IVsPackageDefinedTextMarkerType.GetPriorityIndex(
        out int piPriorityIndex)
        {
            piPriorityIndex = 1;
            return 0;
        }

        int IVsMergeableUIItem.GetCanonicalName(out string pbstrNonLocalizeName)
        {
            // Canonical and display names both use the same constant, so the displayed name is the
            // non-localised one.
            pbstrNonLocalizeName = LeftMarginMarker.Name;
            return 0;
        }

        int IVsMergeableUIItem.GetDisplayName(out string pbstrDisplayName)
        {
            pbstrDisplayName = LeftMarginMarker.Name;
            return 0;
        }

        int IVsMergeableUIItem.GetMergingPriority(out int piMergingPriority)
        {
            piMergingPriority = 0;
            return 0;
        }

        int IVsMergeableUIItem.GetDescription(out string pbstrDesc)
        {
            pbstrDesc = LeftMarginMarker.Description;
            return 0;
        }

        int IVsHiColorItem.GetColorData(int cdElement, out uint pcrColor)
        {
            // Only line, background and foreground colours are answered, each converted to a Win32
            // COLORREF with ToWin32. Any other element sets 0 and returns a failure HRESULT.
            switch ((__tagVSCOLORDATA)cdElement)
            {
                case __tagVSCOLORDATA.CD_LINECOLOR:
                    pcrColor = (uint)IDrawingColorTranslator.ToWin32(
                      IDrawingColor.LightSteelBlue);
                    break;
                case __tagVSCOLORDATA.CD_BACKGROUND:
                    pcrColor = (uint)IDrawingColorTranslator.ToWin32(
                      IDrawingColor.White);
                    break;
                case __tagVSCOLORDATA.CD_FOREGROUND:
                    pcrColor = (uint)IDrawingColorTranslator.ToWin32(
                      IDrawingColor.Black);
                    break;
                default:
                    pcrColor = 0;
                    return unchecked((int)0x80004005);
            }
            return VSConstants.S_OK;
        }
    }
}
