/*
 * Builds quick-action contexts for a whole solution, for a project hierarchy, or for the code
 * element under the editor caret. On the caret path, the active DTE document name is resolved to a
 * DocumentInfo through the injected document table. Its text view and buffer are then handed to
 * the view-based Create, which maps the caret line and column to a code element. An element is
 * accepted only when the caret lies on that element's name. Each failed check is traced and
 * returns null, and the DTE object fetched once in the constructor is shared by later calls.
 */
#region

using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Shell.VisualStudio.Service.QuickAction.Entities;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;

#endregion

namespace PostSharp.VisualStudio.Services.QuickAction
{
	[Export( typeof( IQuickActionContextFactory ) ), Export]
	internal class DteQuickActionContextFactory : IQuickActionContextFactory
	{
		#region private declarations

		[Reference]
		private readonly IDocumentTable documentTable;

		[Reference]
		private readonly DTE dte;

		#endregion

		#region constructor
		[ImportingConstructor]
		public DteQuickActionContextFactory( IDocumentTable documentTable )
		{
			this.documentTable = documentTable;
			// The `as` cast leaves the field null when the global provider returns no DTE, so
			// CreateForCurrentCaretPosition checks it before use.
			this.dte = ServiceProvider.GlobalProvider.GetService( typeof(_DTE) ) as DTE;
		}		
		#endregion

		public QuickActionContext Create( [Required] Solution solution )
		{
			return new DteQuickActionContext( solution );
		}

		public QuickActionContext Create( [Required] IVsHierarchy hierarchy )
		{
			return new DteQuickActionContext( hierarchy );
		}

		/// <summary>
		/// Creates DteQuickActionContext for the CodeElement where the cursor is currently located. The underlying
		/// CodeElement corresponds to the active CodeElement, except in the situation when the cursor is just before the name 
		/// of the active element. In this case we receive the code element which contains the (just inserted) text
		/// at the current location.
		/// </summary>
		/// <returns>DteQuickActionContext of the <see cref="CodeElement"/> containing the current caret 
		///             position or <c>null</c> if no such element was found.</returns>
		public DteQuickActionContext CreateForCurrentCaretPosition()
		{
			var stopwatch = Stopwatch.StartNew();
			try
			{
				if ( dte == null )
				{
					TraceUtility.TraceInformation( "Missing dte reference" );
					return null;
				}
				
				var activeDocumentFullName = dte.GetActiveDocumentFullName();
				if ( string.IsNullOrEmpty( activeDocumentFullName ) )
				{
					TraceUtility.TraceInformation( "Cannot retrieve activeDocumentFullName" );
					return null;
				}
				if (documentTable == null)
				{
					TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", activeDocumentFullName);
					return null;
				}
				var currentDocument = documentTable.GetDocumentInfo( activeDocumentFullName );
				if ( currentDocument == null )
				{
					TraceUtility.TraceInformation( "Cannot retrieve DocumentInfo for {0}", activeDocumentFullName );
					return null;
				}
				// A no-op handler is passed, so this path does not react to the document info
				// being resolved; the caret comes from the stored WPF view of the active document.
				return Create( currentDocument.WpfTextView, currentDocument.TextBuffer, ( sender, args ) => { } );
			}
			catch ( TransientCodeModelException e )
			{
				TraceUtility.TraceError( e.ToString() );
				return null;
			}
			finally
			{
				// Runs on every exit, including the early null returns and the caught exception,
				// so the elapsed time is always traced.
				stopwatch.Stop();
				TraceUtility.TraceInformation( "CreateForCurrentCaretPosition: {0}", stopwatch.Elapsed );
			}
		}

		public DteQuickActionContext Create( ITextView view, ITextBuffer buffer, EventHandler onDocumentInfoResolvedHandler )
		{
			if ( view == null )
			{
				TraceUtility.TraceInformation( "Unknown ITextView" );
				return null;
			}

			if ( view.Caret == null )
			{
				TraceUtility.TraceInformation( "Cannot retrieve view.Caret" );
				return null;
			}
			SnapshotPoint caretSnapshotPosition = view.Caret.Position.BufferPosition;
			ITextSnapshotLine containingLine = caretSnapshotPosition.GetContainingLine();
			if ( containingLine == null )
			{
				TraceUtility.TraceInformation( "Cannot retrieve containingLine" );
				return null;
			}
			// This is a zero-based column within the line: a line starting at buffer offset 100
			// with the caret at offset 104 gives col 4.
			int col = caretSnapshotPosition.Position - containingLine.Start;
			CodeElement currentCodeElement;
			DocumentInfo currentDocument;
			// The line number is converted to one-based, while the column stays zero-based. The
			// default element-kind array is null, so no kind filter is passed.
			if ( !PositionToCodeElementMappingService.GetCodeElementAtPosition( buffer, containingLine.LineNumber + 1, col, 
				default(vsCMElement[]), 
				onDocumentInfoResolvedHandler, 
				out currentCodeElement, 
				out currentDocument ) )
			{
				TraceUtility.TraceInformation( "Cannot retrieve CodeElement at curretn caret position" );
				return null;
			}

			if ( currentCodeElement == null )
			{
				TraceUtility.TraceInformation( "No currentCodeElement" );
				return null; // no code element 
			}

			// Elements that do not map to any multicast target are rejected before the more costly
			// code model and locator lookups.
			if ( currentCodeElement.ToMulticastTarget() == MulticastTarget.None )
			{
				TraceUtility.TraceInformation( "CodeElement not of a supported type" );
				return null; // not of a supported type
			}
			
			ILanguageAdapter adapter;
			FileCodeModel currentFileCodeModel;
			// The language adapter obtained here supplies the code locator used to find the
			// element's name range.
			if ( !currentDocument.TryGetActiveFileCodeModel( out currentFileCodeModel, out adapter ) )
			{
				TraceUtility.TraceInformation( "Cannot retrieve FileCodeModel and ILanguageAdapter" );
				return null;
			}
			var nameRange = adapter.CodeLocator.GetCodeLocation( currentCodeElement );
			if ( nameRange == null )
			{
				TraceUtility.TraceInformation( "Cannot get text range for code element" );
				return null;
			}
			// The one-based name line is compared with the converted caret line. StartColumn - 1
			// widens the lower bound by one position, so the caret just before the name also
			// counts. For a name with StartColumn 5 and EndColumn 9, col values 4 through 9 pass.
			bool isCaretInCodeElementName = 
				containingLine.LineNumber + 1 == nameRange.Line &&
				col >= nameRange.StartColumn - 1 && col <= nameRange.EndColumn;
			if ( !isCaretInCodeElementName )
			{
				TraceUtility.TraceInformation( "Caret not inside code element name" );
				return null; // caret not inside code element name
			}

			// Checks the view stored on the resolved document, not the view argument, so a context
			// is created only when that document has a view with a snapshot.
			if ( currentDocument.WpfTextView == null )
			{
				TraceUtility.TraceInformation( "No currentDocument.WpfTextView" );
				return null;
			}
			if ( currentDocument.WpfTextView.TextSnapshot == null )
			{
				TraceUtility.TraceInformation( "Cannot retrieve TextSnapshot from WpfTextView" );
				return null;
			}
			var vsHierarchy = currentDocument.VsHierarchy;
			if ( vsHierarchy == null )
			{
				TraceUtility.TraceInformation( "Cannot retrieve currentDocument.VsHierarchy" );
				return null;
			}

			// The name range found above is stored in the context together with the hierarchy,
			// file code model and element.
			return new DteQuickActionContext( vsHierarchy, currentFileCodeModel, currentCodeElement, nameRange );
		}
		
	}
}
