using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
	[Guid( "1739EBD0-04F4-40C2-9E36-7FCE3B798BC8" )]
	[ThreadAffine]
	public class AssistantToolWindow : ToolWindowPane
	{
		#region Fields

		[Child] private AssistantControl control;

		public AssistantToolWindow() : base( null )
		{
			this.BitmapResourceID = 308; // Assistant Button_16x.png
			this.BitmapIndex = 0;
			this.Caption = "PostSharp Assistant";
			control = new AssistantControl();
		}

		# endregion

		/// <summary>
		/// Gets the window that the tool window pane will display in its user interface.
		/// </summary>
		/// <returns>A reference to a <see cref="T:System.Windows.Forms.IWin32Window"/> that the shell will considered the tool windows actual window.</returns>
		public override IWin32Window Window
		{
			get { return Control; }
		}

		#region Control Life Cycle

		/// <summary>
		/// Don't forget to dispose your control.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );

			if ( disposing && Control != null )
			{
				Control.Dispose();
				control = null;
			}
		}

		/// <summary>
		/// Allows access to the inner UI from the outside, please wrap this so you can have some support methods.
		/// </summary>
		public AssistantControl Control { get { return control; } }

		#endregion
	}
}
