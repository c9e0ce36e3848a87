/*
 * Numeric IDs for commands, menus, command groups and bitmap slots. Written in hexadecimal, the
 * values fall into blocks, such as 0x1xx and 0x2xx for commands and 0x10xx for menus.
 */
namespace PostSharp.VisualStudio
{
	public sealed class PkgCmdIDList
	{
		/// <summary>
		/// 257, 258 and 259 are 0x101 to 0x103; 288 (0x120) and 304 (0x130) stand apart from them.
		/// </summary>
		public const uint cmdAspectExplorer = 257U;

		public const uint CmdLearnPostSharp = 258U;

		public const uint cmdMetrics = 259U;

		public const uint cmdAspectOptions = 288U;

		public const uint cmdOpenQuickActionManager = 304U;

		/// <summary>
		/// The 0x200 block, from 512 to 518, holds commands numbered in sequence.
		/// </summary>
		public const uint cmdAET_Refresh = 512U;

		public const uint cmdAET_Back = 513U;

		public const uint cmdAET_Forward = 514U;

		public const uint cmdAET_ShowMarkers = 515U;

		public const uint cmdAET_SettingsCombo = 516U;

		public const uint cmdAET_ShowDetails = 517U;

		public const uint cmdAET_ShowOptions = 518U;

		/// <summary>
		/// The help entries sit at 0x220, 0x221, 0x222 and 0x225; cmdAET_PostSharpHQ further down
		/// is 0x227 in the same block.
		/// </summary>
		public const uint cmdAET_HelpCombo = 544U;

		public const uint cmdAET_HelpAbout = 545U;

		public const uint cmdAET_HelpContent = 546U;

		public const uint cmdAET_RegisterLicense = 549U;

		/// <summary>
		/// The 0x300 block starts here with 768 and 769.
		/// </summary>
		public const uint cmdAET_NavigateTo = 768U;

		public const uint cmdAET_CopyName = 769U;

		/// <summary>
		/// The upper sort and group commands run from 0x304 to 0x30A.
		/// </summary>
		public const uint cmdAET_UpperSortAlphabetically = 772U;

		public const uint cmdAET_UpperSortByObjectType = 773U;

		public const uint cmdAET_UpperSortByObjectAccess = 774U;

		public const uint cmdAET_UpperGroupByNamespaceType = 775U;

		public const uint cmdAET_UpperGroupByNamespace = 776U;

		public const uint cmdAET_UpperGroupByProjectNamespaceType = 777U;

		public const uint cmdAET_UpperGroupByProjectNamespace = 778U;

		/// <summary>
		/// The lower commands run from 0x404 to 0x40A, each exactly 0x100 (256) above its upper
		/// twin, so 772 pairs with 1028.
		/// </summary>
		public const uint cmdAET_LowerSortAlphabetically = 1028U;

		public const uint cmdAET_LowerSortByObjectType = 1029U;

		public const uint cmdAET_LowerSortByObjectAccess = 1030U;

		public const uint cmdAET_LowerGroupByNamespaceType = 1031U;

		public const uint cmdAET_LowerGroupByNamespace = 1032U;

		public const uint cmdAET_LowerGroupByProjectNamespaceType = 1033U;

		public const uint cmdAET_LowerGroupByProjectNamespace = 1034U;

		public const uint cmdAET_PostSharpHQ = 551U;

		/// <summary>
		/// 1280 and 1281 are 0x500 and 0x501.
		/// </summary>
		public const uint cmdAET_AddPolicy = 1280U;

		public const uint cmdAET_AddSolutionPolicy = 1281U;

		/// <summary>
		/// The menu IDs run from 0x1002 to 0x1009, and the upper and lower menus are mixed within
		/// that range.
		/// </summary>
		public const uint MenuAspectExplorerUpperContext = 4098U;

		public const uint MenuAspectExplorerSettings = 4099U;

		public const uint MenuAspectExplorerHelp = 4100U;

		public const uint MenuAspectExplorerLowerContext = 4101U;

		public const uint MenuAspectExplorerLowerContextGrouping = 4102U;

		public const uint MenuAspectExplorerLowerContextOrdering = 4103U;

		public const uint MenuAspectExplorerUpperContextGrouping = 4104U;

		public const uint MenuAspectExplorerUpperContextOrdering = 4105U;

		/// <summary>
		/// The group IDs run from 0x1301 to 0x1305 for the navigation, action and upper groups, and
		/// from 0x1403 to 0x1405 for the lower groups.
		/// </summary>
		public const uint GroupAspectExplorerContextNavigation = 4865U;

		public const uint GroupAspectExplorerContextActions = 4866U;

		public const uint GroupAspectExplorerUpperContextOrdering = 4867U;

		public const uint GroupAspectExplorerUpperContextOrdering2 = 4868U;

		public const uint GroupAspectExplorerUpperContextGrouping2 = 4869U;

		public const uint GroupAspectExplorerLowerContextOrdering = 5123U;

		public const uint GroupAspectExplorerLowerContextOrdering2 = 5124U;

		public const uint GroupAspectExplorerLowerContextGrouping2 = 5125U;

		/// <summary>
		/// The bitmap slots take the small numbers 1 to 12, not the hex blocks the commands use.
		/// </summary>
		public const uint bmpAET_Window = 1U;

		public const uint bmpAET_Refresh = 2U;

		public const uint bmpAET_Settings = 3U;

		public const uint bmpAET_Back = 4U;

		public const uint bmpAET_Forward = 5U;

		public const uint bmpAET_GoToDefinition = 6U;

		public const uint bmpAET_Copy = 7U;

		public const uint bmpAET_Help = 8U;

		public const uint bmpAET_ReportBug = 9U;

		public const uint bmpAET_RegisterLicense = 10U;

		public const uint bmpAET_ShowMarkers = 11U;

		public const uint bmpAET_ShowDetails = 12U;

		/// <summary>
		/// These two go on from the bitmap numbering, with 13 and 14.
		/// </summary>
		public const uint GroupProjectNodeContextMenu = 13U;

		public const uint cmdAET_AddPostSharp = 14U;

		/// <summary>
		/// 1536 is 0x600, and 4129 below is 0x1021.
		/// </summary>
		public const uint cmdAET_AddAspect = 1536U;

		public const uint cmdTopLevelPostSharp = 4129U;

		/// <summary>
		/// 12289 to 12297 are 0x3001 to 0x3009, and the count goes on at 0x3010 (12304), so the
		/// decimal values jump by 7 there.
		/// </summary>
		public const uint cmdNavigateToOptions = 12289U;

		public const uint cmdOpenDocumentationPage = 12290U;

		public const uint cmdOpenSamples = 12291U;

		public const uint cmdOpenBlog = 12292U;

		public const uint cmdOpenStackOverflow = 12293U;

		public const uint cmdOpenCommercialSupport = 12294U;

		public const uint cmdPurchase = 12295U;

		public const uint cmdFollowOnTwitter = 12296U;

		public const uint cmdFeedbackSmile = 12297U;

		public const uint cmdFeedbackFrown = 12304U;

		public const uint cmdFeedbackFacepalm = 12305U;

		public const uint cmdOpenUserVoice = 12306U;

		/// <summary>
		/// The debug commands are 0x3102, 0x3103 and 0x3105.
		/// </summary>
		public const uint cmdDebug_StepIntoAspects = 12546U;

		public const uint cmdDebug_PrettifyCallStack = 12547U;

		public const uint cmdDebug_ResetDebuggingOptions = 12549U;
	}
}
