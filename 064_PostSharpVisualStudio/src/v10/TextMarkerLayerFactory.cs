/*
 * Draws a thin line under each code element reported by the parsing service and keeps those
 * elements findable by position for quick info. When a document view is created,
 * TextMarkerLayerFactory stores the imported outlining service in the view's properties.
 * TextMarkerLayer reads that service back when it first draws. Its constructor registers the
 * instance in the same property bag, where GetLayer finds it. On the first layout change,
 * TextMarkerLayer scans the file once into tracking spans. After that, every layout change clears
 * the layer and redraws the lines for visible, unfolded spans. GetEnhancedCodeElementAtCursor
 * searches the same span map, so lookups return nothing until the first scan.
 */
using System;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text;
using EnvDTE;
using System.Windows;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using System.Windows.Input;
using System.Diagnostics;

namespace PostSharp.VisualStudio.v10
{
    /// <summary>
    /// Establishes an <see cref="IAdornmentLayer"/> to place the adornment on and exports the <see cref="IWpfTextViewCreationListener"/>
    /// that instantiates the adornment on the event of a <see cref="IWpfTextView"/>'s creation
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    public sealed class TextMarkerLayerFactory : IWpfTextViewCreationListener
    {
        /// <summary>
        /// Defines the adornment layer for the adornment. This layer is ordered 
        /// before the text layer in the Z-order
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("PostSharp")]
        [Order(Before = "Text")]
        public AdornmentLayerDefinition EditorAdornmentLayer;

        /// <summary>
        /// Filled by MEF composition before TextViewCreated runs.
        /// </summary>
        [Import]
        public IOutliningManagerService OutliningManager { get; set; }

        /// <summary>
        /// A private object key, so the stored service cannot clash with other entries in the
        /// view's property bag.
        /// </summary>
        internal static readonly object OutliningManagerProperty = new object();

        #region IWpfTextViewCreationListener Members


        [ExceptionHandler]
        public void TextViewCreated(IWpfTextView textView)
        {
            // TextMarkerLayer has no MEF import of its own, so it reads the outlining service back
            // from this property when it first draws.
            textView.Properties[OutliningManagerProperty] = this.OutliningManager;
        }

        #endregion

    }

    /// <summary>
    /// Adornment class that underlines the enhanced code elements of the file in the view
    /// </summary>
    internal class TextMarkerLayer : IDisposable
    {
        /// <summary>
        /// Frozen brushes and pens are immutable in WPF and can be shared by every view.
        /// </summary>
        private static readonly Brush brush;
        private static readonly Pen pen;

        private readonly IWpfTextView view;
        private IAdornmentLayer layer;
        private readonly TextMarkerManager textMarkerManager;
        private readonly FileCodeModel fileCodeModel;
        /// <summary>
        /// Null until the first AddAdornments call; once created it is never rebuilt, even when
        /// empty, so the file is scanned only once per layer.
        /// </summary>
        private Dictionary<ITrackingSpan, EnhancedCodeElement> spans;
        private IOutliningManager outliningManager;

        static TextMarkerLayer()
        {
            brush = new SolidColorBrush(Colors.Beige);
            brush.Freeze();

            SolidColorBrush penBrush = new SolidColorBrush(Colors.Green);
            penBrush.Freeze();

            pen = new Pen(penBrush, 0.5);
            pen.Freeze();
        }

        /// <summary>
        /// All three arguments are required; the layer starts drawing on the view's next
        /// LayoutChanged event.
        /// </summary>
        public TextMarkerLayer(TextMarkerManager textMarkerManager, FileCodeModel fileCodeModel, IWpfTextView view)
        {
            if (textMarkerManager == null)
            {
                throw new ArgumentNullException("textMarkerManager");
            }

            if (fileCodeModel == null)
            {
                throw new ArgumentNullException("fileCodeModel");
            }
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            Trace.TraceInformation("Instantiating TextMarkerLayer.");

            this.view = view;
            this.textMarkerManager = textMarkerManager;
            this.fileCodeModel = fileCodeModel;
            this.view.LayoutChanged += this.OnLayoutChanged;
            // A later instance for the same view overwrites this entry, and GetLayer then returns
            // the newer one.
            view.Properties[typeof (TextMarkerLayer)] = this;

        }

        /// <summary>
        /// Returns null when no layer was registered for the view or after Dispose removed it.
        /// </summary>
        public static TextMarkerLayer GetLayer(ITextView view)
        {
            TextMarkerLayer adornmentLayer;
            view.Properties.TryGetProperty(typeof(TextMarkerLayer), out adornmentLayer);
            return adornmentLayer;
        }

        /// <summary>
        /// Adds the adornment to given line subset. If null is passed, then it is added to the whole file.
        /// </summary>
        private void AddAdornments(IEnumerable<ITextViewLine> lineSubset)
        {
            // Get the adornment layer.
            if (this.layer == null)
            {
                // Any failure here, including a missing outlining property, leaves layer null, so
                // the next call retries the whole lookup.
                try
                {
                    layer = this.view.GetAdornmentLayer("PostSharp");
                    IOutliningManagerService outliningService = (IOutliningManagerService) layer.TextView.Properties[TextMarkerLayerFactory.OutliningManagerProperty];
                    this.outliningManager = outliningService.GetOutliningManager(this.view);

                }
                catch
                {
                    layer = null;
                }

                if (layer == null)
                {
                    Trace.TraceError("Cannot get the adornment layer named 'PostSharp'.");
                    return;
                }

            }

            // If necessary, map out the symbol spans.
            if (this.spans == null)
            {
                Trace.TraceInformation("Scanning file for enhanced code elements.");
                // The map is created before the scan, so an empty or null scan result leaves an
                // empty map and later calls draw nothing without rescanning.
                this.spans = new Dictionary<ITrackingSpan, EnhancedCodeElement>();

                ICollection<EnhancedCodeElement> codeElements = this.textMarkerManager.CodeParsingService.GetEnhancedCodeElements(fileCodeModel);

                if (codeElements == null || codeElements.Count == 0)
                {
                    return;
                }

                foreach (EnhancedCodeElement codeElement in codeElements)
                {
                    if (codeElement.TextBufferRange != null)
                    {
                        int lineOffset = this.view.TextSnapshot.GetLineFromLineNumber(codeElement.TextBufferRange.Line - 1).Start.Position;
                        Span span = Span.FromBounds(lineOffset + codeElement.TextBufferRange.StartColumn - 1,
                                                    lineOffset + codeElement.TextBufferRange.EndColumn - 1);

                        // EdgeInclusive lets typing at either edge grow the span, so the marker
                        // keeps covering an element whose name is edited at its ends.
                        ITrackingSpan trackingSpan = this.view.TextSnapshot.CreateTrackingSpan(span,
                                                                                               SpanTrackingMode.EdgeInclusive,
                                                                                               TrackingFidelityMode.UndoRedo);
                        this.spans.Add(trackingSpan, codeElement);
                    }
                }

                // If no element had a text range, the layer removes itself, so GetLayer returns
                // null and quick info finds no element for this view.
                if (spans.Count == 0)
                {
                    Trace.TraceInformation("No enhanced code element here.");
                    this.Dispose();
                    return;
                }

                Trace.TraceInformation("{0} enhanced code element(s) found.", spans.Count);
            }


            // Each tracking span is mapped onto the current snapshot, so marks follow edits made
            // since the scan.
            foreach (ITrackingSpan ts in this.spans.Keys)
            {
                SnapshotSpan s = new SnapshotSpan(this.view.TextSnapshot, ts.GetSpan(this.view.TextSnapshot));

                if (lineSubset != null)
                {
                    bool hasLineSubset = false;
                    foreach (ITextViewLine line in lineSubset)
                    {
                        // With a line subset, a span is drawn only if it touches a fully or
                        // partially visible line; with null, as from Update, every span is tried.
                        if ((line.VisibilityState == VisibilityState.FullyVisible
                            || line.VisibilityState == VisibilityState.PartiallyVisible)
                            && line.IntersectsBufferSpan(s))
                        {
                            hasLineSubset = true;
                            break;
                        }
                    }

                    if (!hasLineSubset)
                    {
                        continue;
                    }
                }

                // Check that the region is not folded.
                IEnumerable<ICollapsed> collapsed = this.outliningManager.GetCollapsedRegions(s, true);
                // Any collapsed region overlapping the span hides its mark, since the text lies
                // inside a folded outline.
                if (!collapsed.GetEnumerator().MoveNext())
                {
                    // Geometry is null when the span is not on a formatted line.
                    Geometry g = view.TextViewLines.GetMarkerGeometry(s);

                    if (g != null)
                    {
                        // The line sits 2 units above the bottom of the marker bounds and runs the
                        // full width of the span.
                        var drawing = new Line()
                                          {
                                              X1 = g.Bounds.Left,
                                              Y1 = g.Bounds.Bottom - 2,
                                              X2 = g.Bounds.Right,
                                              Y2 = g.Bounds.Bottom - 2,
                                              Stroke = Brushes.LightSteelBlue,
                                          };

                        // With OwnerControlled positioning the editor never removes these lines
                        // itself, which is why every drawing pass starts with RemoveAllAdornments.
                        Trace.TraceInformation("Adding adornment");

                        // Add the line to the adornment layer.
                        layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, s, null, drawing, null);
                    }
                }
            }

        }



        /// <summary>
        /// Recalculate the existing adorments.  No need to call this explicitly because changing the buffer
        /// will invoke the LayoutChanged event.
        /// </summary>
        public void Update()
        {
            if (layer != null)
            {
                layer.RemoveAllAdornments();
            }
            // Null asks AddAdornments to try every span rather than only those on visible lines.
            this.AddAdornments(null);
        }

        [ExceptionHandler]
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            Trace.TraceInformation("TextMarkerLayer.OnLayoutChanged");

            // Any of these guards skips the whole pass and leaves the existing lines in place.
            if (this.view.TextSnapshot == null)
            {
                Trace.TraceWarning("The view has no TextSnapshot.");
                return;
            }

            if (e.NewOrReformattedLines == null)
            {
                Trace.TraceWarning("NewOrReformattedLines is null.");
                return;
            }

            if (this.view.TextViewLines == null)
            {
                Trace.TraceWarning("The view has no TextViewLines.");
                return;
            }

            // Map enhanced code element in the visible lines.
            if (this.layer != null)
            {
                // The layer is cleared before redrawing; otherwise each layout change would stack
                // another copy of every line.
                this.layer.RemoveAllAdornments();
            }
            this.AddAdornments(this.view.TextViewLines);
        }

        /// <summary>
        /// Gets the symbol at specified position in the view.
        /// </summary>
        /// <param name="position">Position in the current <see cref="ITextSnapshot"/> of the associated <see cref="IWpfTextView"/>.</param>
        public void GetEnhancedCodeElementAtCursor(int position, out EnhancedCodeElement enhancedCodeElement, out ITrackingSpan trackingSpan)
        {
            enhancedCodeElement = null;
            trackingSpan = null;

            // Spans are built only by the first draw, so before any layout pass nothing is found.
            if (this.spans == null)
            {
                return;
            }

            foreach (KeyValuePair<ITrackingSpan, EnhancedCodeElement> s in this.spans)
            {
                Span span = s.Key.GetSpan(this.view.TextSnapshot);
                // Span.Contains treats the end position as outside the span; when spans overlap,
                // the last match in the dictionary's order wins.
                if (span.Contains(position))
                {
                    trackingSpan = s.Key;
                    enhancedCodeElement = s.Value;
                }
            }
        }

        public void Dispose()
        {
            // Removing the property as well makes GetLayer return null, so quick info stops asking
            // this disposed layer.
            this.view.LayoutChanged -= this.OnLayoutChanged;
            this.view.Properties.RemoveProperty(typeof(TextMarkerLayer));

            if (this.layer != null)
            {
                this.layer.RemoveAllAdornments();
            }
        }
    }
}
