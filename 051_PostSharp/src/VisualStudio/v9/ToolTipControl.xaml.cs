/*
 * Shows one quick-info tooltip at a time for an enhanced code element. This WPF control is hosted
 * in an HwndSource as a layered child window of the window under the pointer. Static state holds
 * the current instance, its window, and the screen area the mouse may move in. Display closes any
 * previous tooltip, then sizes and places the new one within the parent's bounds and shows it
 * without activation. It also hooks the mouse, and the hook closes the tooltip when the pointer
 * leaves that area, the wheel turns or the right button goes down.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using MessageBox = System.Windows.Forms.MessageBox;
using MouseEventHandler=System.Windows.Forms.MouseEventHandler;
using MouseEventArgs=System.Windows.Forms.MouseEventArgs;

#endregion

namespace PostSharp.VisualStudio.v9
{
    public partial class ToolTipControl
    {

        #region Static members

        /// <summary>
        /// Screen-coordinate area, the tooltip plus a margin, in which mouse movement keeps the
        /// tooltip open.
        /// </summary>
        private static Rect mouseRect;
        /// <summary>
        /// Window hosting the current tooltip. Null means none is shown, which the mouse handlers
        /// and CloseCurrentInstance test.
        /// </summary>
        private static HwndSource hwndSource;
        private static ToolTipControl toolTipControl;
        /// <summary>
        /// Counts open tooltips holding the mouse hook. The hook is installed when the count goes
        /// from 0 to 1 and removed when it returns to 0.
        /// </summary>
        private static int hookUses;
        private static readonly Win32User.MouseHook mouseHook ;

        #endregion

        #region Fields

        private readonly DeclarationInfo declaration;

        #endregion

        #region Constructors
        
        static ToolTipControl()
        {
           mouseHook = new Win32User.MouseHook();
            mouseHook.MouseMove += OnMouseMove;
            mouseHook.MouseWheel += OnMouseCancellingEvent;
            mouseHook.MouseRightDown += OnMouseCancellingEvent;
        }

         [ExceptionHandler]
         private static void OnMouseCancellingEvent(object sender, MouseEventArgs e)
        {
            CloseCurrentInstance();
        }
               

        [ExceptionHandler]
        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (hwndSource != null)
            {
                // A move outside mouseRect closes the tooltip, and moves inside it are ignored.
                if (!mouseRect.Contains(e.X, e.Y))
                {
                    CloseCurrentInstance();
                }
            }
        }

        public ToolTipControl()
        {                                     
            InitializeComponent();
        }

        /// <summary>
        /// CloseCurrentInstance is passed to the content service so the generated content can close
        /// the tooltip itself. The declaration is kept so Display can recognise a repeat request.
        /// </summary>
        private ToolTipControl(IServiceProvider site, EnhancedCodeElement enhancedCodeElement)
            : this()
        {            
            IQuickInfoContentService quickInfoContentService;
            ServiceProviderHelper.GetService(site, out quickInfoContentService);

            declaration = enhancedCodeElement.Declaration;

            panel.Children.Clear();
            foreach (var br in quickInfoContentService.GetQuickInfoContent(enhancedCodeElement, CloseCurrentInstance ))
            {
                panel.Children.Add(br);
            }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// The window is disposed and hookUses decremented only when a window exists, so a second
        /// call cannot push the count below zero. toolTipControl is cleared either way.
        /// </summary>
        private static void CloseCurrentInstance()
        {
            if (hwndSource != null)
            {
                hwndSource.Dispose();
                hwndSource = null;
                hookUses--;
                if (hookUses == 0)
                {
                    mouseHook.UnHook();
                }
            }           

            toolTipControl = null;
        }

        #endregion

        #region Methods

        internal static void Display(IServiceProvider site, DocumentInfo documentInfo, int positionX, int positionY,
                                     EnhancedCodeElement enhancedCodeElement)
        {
            // A request for the declaration already shown is ignored, so repeated hover events
            // don't rebuild the tooltip.
            if (toolTipControl != null && toolTipControl.declaration.Equals(enhancedCodeElement.Declaration))
            {
                return;
            }
            
            var adapter = documentInfo.LanguageAdapter;
            // Without a language adapter no tooltip is shown, and any open one is left as it is.
            if (adapter == null)
            {
                return;
            }

            CloseCurrentInstance();

            IntPtr parentHandle = Win32User.WindowFromPoint(new Win32User.POINT(positionX, positionY));
            if (parentHandle == IntPtr.Zero)
            {
                return;
            }

            Win32User.RECT rc;

            Win32User.GetWindowRect(parentHandle, out rc);

            // Available space is the parent's width and the height below the pointer, each less 10
            // pixels, with floors of 50 and 27. A parent 400 wide and 300 tall at top 100, with
            // the pointer at y 350, gives maxWidth 390 and maxHeight 300 - 250 - 10 = 40.
            int maxWidth = rc.Width - 10;
            int maxHeight = rc.Height - ( positionY - rc.Top) - 10;

            if (maxWidth < 50)
            {
                maxWidth = 50;
            }

            if (maxHeight < 27)
            {
                maxHeight = 27;
            }

            toolTipControl = new ToolTipControl(site, enhancedCodeElement);

            // Measuring against these limits fills DesiredSize, which sets the window size below.
            toolTipControl.Measure(new Size(maxWidth, maxHeight));

            HwndSourceParameters hwndParams = new HwndSourceParameters("_PostSharpToolTip");

            hwndParams.WindowStyle = Win32User.WS_CHILD;
            hwndParams.ExtendedWindowStyle = Win32User.WS_EX_LAYERED | Win32User.WS_EX_TOOLWINDOW |
                                             Win32User.WS_EX_NOACTIVATE;
            hwndParams.ParentWindow = parentHandle;
            hwndParams.WindowClassStyle = Win32User.CS_DROPSHADOW;
            hwndParams.UsesPerPixelOpacity = true;

            int width = (int) Math.Ceiling(toolTipControl.DesiredSize.Width);
            int height = (int) Math.Ceiling(toolTipControl.DesiredSize.Height);

            // The tooltip starts at the pointer if it fits there with 5 pixels to spare.
            // Otherwise, if it is wider than maxWidth, it is clamped to that width at x 5. If
            // neither, it is right-aligned 5 pixels from the parent's edge. With parent width 400,
            // the pointer 300 from the left and width 150: 455 is not below 400 and 150 does not
            // exceed 390, so x = 400 - 150 - 5 = 245.
            if ((positionX - rc.Left) + width + 5 < rc.Width)
            {
                hwndParams.PositionX = positionX - rc.Left;
                toolTipControl.Width = width;
            }
            else if (width > maxWidth)
            {
                toolTipControl.Width = maxWidth;
                hwndParams.PositionX = 5;
            }
            else
            {
                hwndParams.PositionX = rc.Width - width - 5;
                toolTipControl.Width = width;
            }
            // The top edge sits 10 pixels below the pointer.
            hwndParams.PositionY = (positionY - rc.Top) + 10;
            hwndParams.Width = (int)toolTipControl.Width;
            hwndParams.Height = height;
          
            hwndSource = new HwndSource(hwndParams)
                             {
                                 RootVisual = toolTipControl,
                             };

            // SW_SHOWNA shows the window without activating it, so focus stays where it was.
            Win32User.ShowWindow(hwndSource.Handle, Win32User.SW_SHOWNA);

            // Offsets are converted back to screen coordinates and the area is grown. It starts 5
            // pixels left of the tooltip and 5 above the pointer, and reaches 5 past the right
            // edge and 10 below the bottom. Small moves between the pointer and the tooltip
            // therefore don't close it.
            mouseRect = new Rect(hwndParams.PositionX + rc.Left - 5, hwndParams.PositionY + rc.Top - 10 - 5,
                                 toolTipControl.ActualWidth + 10, toolTipControl.ActualHeight + 5 + 20);
            if (hookUses == 0)
            {
                mouseHook.Hook();
            }
            hookUses++;
        }
        #endregion
    }
}
