// Stands in for the IDE's theme colour keys VSCOLOR_FANCYUI_* (the tooltip's text, hyperlink, tag border and tag text),
// which the served interop (Microsoft.VisualStudio.Interop 17.14) does not hold in __VSSYSCOLOREX or under another name.
// Each key takes the value of the served tooltip (screen tip) or panel colour nearest to its use, so the IDE's
// IVsUIShell2.GetVSSysColorEx answers a theme colour. Declared in the namespace of 034's QuickInfoContentProvider, the
// only caller, where it takes the place of the interop's enum.
namespace PostSharp.VisualStudio.Services.QuickInfo
{
    internal enum __VSSYSCOLOREX
    {
        VSCOLOR_FANCYUI_TEXT = Microsoft.VisualStudio.Shell.Interop.__VSSYSCOLOREX.VSCOLOR_SCREENTIP_TEXT,
        VSCOLOR_FANCYUI_HYPERLINK = Microsoft.VisualStudio.Shell.Interop.__VSSYSCOLOREX.VSCOLOR_PANEL_HYPERLINK,
        VSCOLOR_FANCYUI_BLENDEDBORDERCOLOR = Microsoft.VisualStudio.Shell.Interop.__VSSYSCOLOREX.VSCOLOR_SCREENTIP_BORDER,
        VSCOLOR_FANCYUI_STATUS_TEXT = Microsoft.VisualStudio.Shell.Interop.__VSSYSCOLOREX.VSCOLOR_SCREENTIP_TEXT
    }
}
