/*
 * Defines the identifiers the package refers to: GuidList holds three GUIDs and PkgCmdIDList holds
 * numeric command, menu, group and bitmap IDs as uint constants. Neither class has any behaviour.
 * Code elsewhere reads the fields by name, so changing a value changes what that name refers to
 * while every caller still compiles.
 */
namespace PostSharp.VisualStudio
{
    using System;

    /// <summary>
    /// The three fields are public and static, so they are read directly, as in
    /// GuidList.guidAspectPackagePkg, without creating an instance.
    /// </summary>
    public sealed class GuidList
    {
        public static Guid guidAspectPackagePkg = new Guid( "9187AE14-43DE-44A0-82F0-FEBB04AF9BEE" );
        public static Guid guidAspectPackageCmdSet = new Guid( "9340d8cd-fee8-4a52-bc17-9720831e9a8f" );
        public static Guid guidImages = new Guid( "17f7336c-4b24-4c45-815e-466896073045" );
    }
}

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// IDs fall into ranges by prefix: cmd values stay below 0x1000, Menu values start at 0x1000,
    /// Group values start at 0x1200, and bmp values are small integers. Because these are const,
    /// their values are copied into any assembly compiled against them.
    /// </summary>
    public sealed class PkgCmdIDList
    {
        public const uint cmdAspectExplorer = 0x101;
        public const uint CmdLearnPostSharp = 0x102;
        public const uint cmdAspectOptions = 0x120;
        /// <summary>
        /// The cmdAET_ toolbar and help entries sit in 0x2xx, the Upper variants in 0x3xx and the
        /// Lower variants in 0x4xx.
        /// </summary>
        public const uint cmdAET_Refresh = 0x200;
        public const uint cmdAET_Back = 0x201;
        public const uint cmdAET_Forward = 0x202;
        public const uint cmdAET_ShowMarkers = 0x203;
        public const uint cmdAET_SettingsCombo = 0x204;
        public const uint cmdAET_ShowDetails = 0x205;
        public const uint cmdAET_ShowOptions = 0x206;
        public const uint cmdAET_HelpCombo = 0x220;
        public const uint cmdAET_HelpAbout = 0x221;
        public const uint cmdAET_HelpContent = 0x222;
        public const uint cmdAET_RegisterLicense = 0x225;
        public const uint cmdAET_NavigateTo = 0x300;
        public const uint cmdAET_CopyName = 0x301;
        public const uint cmdAET_UpperSortAlphabetically = 0x304;
        public const uint cmdAET_UpperSortByObjectType = 0x305;
        public const uint cmdAET_UpperSortByObjectAccess = 0x306;
        public const uint cmdAET_UpperGroupByNamespaceType = 0x307;
        public const uint cmdAET_UpperGroupByNamespace = 0x308;
        public const uint cmdAET_UpperGroupByProjectNamespaceType = 0x309;
        public const uint cmdAET_UpperGroupByProjectNamespace = 0x30A;
        /// <summary>
        /// Each Lower value is its Upper counterpart plus 0x100, for example
        /// LowerSortAlphabetically 0x404 and UpperSortAlphabetically 0x304; keeping that offset
        /// keeps the pairs aligned.
        /// </summary>
        public const uint cmdAET_LowerSortAlphabetically = 0x404;
        public const uint cmdAET_LowerSortByObjectType = 0x405;
        public const uint cmdAET_LowerSortByObjectAccess = 0x406;
        public const uint cmdAET_LowerGroupByNamespaceType = 0x407;
        public const uint cmdAET_LowerGroupByNamespace = 0x408;
        public const uint cmdAET_LowerGroupByProjectNamespaceType = 0x409;
        public const uint cmdAET_LowerGroupByProjectNamespace = 0x40A;
        /// <summary>
        /// This one is listed out of order: 0x227 falls in the help range next to 0x220 through
        /// 0x225, not after 0x40A.
        /// </summary>
        public const uint cmdAET_PostSharpHQ = 0x227;
        public const uint MenuPostSharpToolbar = 0x1000;
        public const uint MenuAspectExplorerToolbar = 0x1001;
        public const uint MenuAspectExplorerUpperContext = 0x1002;
        public const uint MenuAspectExplorerSettings = 0x1003;
        public const uint MenuAspectExplorerHelp = 0x1004;
        public const uint MenuAspectExplorerLowerContext = 0x1005;
        public const uint MenuAspectExplorerLowerContextGrouping = 0x1006;
        public const uint MenuAspectExplorerLowerContextOrdering = 0x1007;
        public const uint MenuAspectExplorerUpperContextGrouping = 0x1008;
        public const uint MenuAspectExplorerUpperContextOrdering = 0x1009;
        /// <summary>
        /// Toolbar groups use 0x12xx, Upper context groups 0x13xx and Lower context groups 0x14xx,
        /// and the Lower groups again mirror the Upper ones at plus 0x100.
        /// </summary>
        public const uint GroupAspectExplorerToolbar = 0x1200;
        public const uint GroupAspectExplorerToolbarModes = 0x1202;
        public const uint GroupAspectExplorerToolbarHelp = 0x1203;
        public const uint GroupAspectExplorerToolbarNavigation = 0x1204;
        public const uint GroupAspectExplorerToolbarSettings = 0x1210;
        public const uint GroupAspectExplorerToolbarSettings2 = 0x1211;
        public const uint GroupAspectExplorerToolbarSettings3 = 0x1212;
        public const uint GroupAspectExplorerToolbarHelpAbout = 0x1220;
        public const uint GroupAspectExplorerToolbarHelpSupport = 0x1221;
        public const uint GroupAspectExplorerToolbarHelpHelp = 0x1222;
        public const uint GroupAspectExplorerContextNavigation = 0x1301;
        public const uint GroupAspectExplorerContextActions = 0x1302;
        public const uint GroupAspectExplorerUpperContextOrdering = 0x1303;
        public const uint GroupAspectExplorerUpperContextOrdering2 = 0x1304;
        public const uint GroupAspectExplorerUpperContextGrouping2 = 0x1305;
        public const uint GroupAspectExplorerLowerContextOrdering = 0x1403;
        public const uint GroupAspectExplorerLowerContextOrdering2 = 0x1404;
        public const uint GroupAspectExplorerLowerContextGrouping2 = 0x1405;
        /// <summary>
        /// These run consecutively from 1 to 12 rather than in hex ranges, and no two of them share
        /// a value.
        /// </summary>
        public const uint bmpAET_Window = 1;
        public const uint bmpAET_Refresh = 2;
        public const uint bmpAET_Settings = 3;
        public const uint bmpAET_Back = 4;
        public const uint bmpAET_Forward = 5;
        public const uint bmpAET_GoToDefinition = 6;
        public const uint bmpAET_Copy = 7;
        public const uint bmpAET_Help = 8;
        public const uint bmpAET_ReportBug = 9;
        public const uint bmpAET_RegisterLicense = 10;
        public const uint bmpAET_ShowMarkers = 11;
        public const uint bmpAET_ShowDetails = 12;
    }
}
