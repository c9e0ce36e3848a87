/*
 * Draws thin underline adornments in a WPF text view beneath the code elements that the
 * code-parsing service reports as enhanced. Buffer edits restart a 5-second quiet-period timer.
 * Its tick clears the cached span map and restarts a 0.5-second layout timer, which layout changes
 * also restart directly. The layout tick rebuilds the adornments asynchronously. The cache maps
 * tracking spans to enhanced elements; ScanSnapshot fills it lazily, and both adornment drawing
 * and position lookup read it. When the package is not fully initialized, the constructor marks
 * the instance disabled and attaches no handlers.
 */
#pragma warning disable

namespace PostSharp.VisualStudio.View.Markers
{
    using global::Microsoft.VisualStudio.Text;
    using global::Microsoft.VisualStudio.Text.Editor;
    using global::Microsoft.VisualStudio.Text.Outlining;
    using global::PostSharp.Aspects;
    using global::PostSharp.Aspects.Internals;
    using global::PostSharp.Extensibility;
    using global::PostSharp.ImplementationDetails.AspectBindings;
    using global::PostSharp.Patterns.Collections;
    using global::PostSharp.Patterns.Contracts;
    using global::PostSharp.Patterns.Model;
    using global::PostSharp.Patterns.Threading;
    using global::PostSharp.Reflection;
    using global::PostSharp.Settings;
    using global::PostSharp.VisualStudio.Model.Aspects;
    using global::PostSharp.VisualStudio.Model.Code;
    using global::PostSharp.VisualStudio.Utils;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::System.Windows.Media;
    using global::System.Windows.Shapes;

    [HasOnInstanceConstructed]
    [ThreadAffine(AttributeId = 8215407089253855894L, AttributePriority = 268435456)]
    [HasInheritedAttribute(new long[] { })]
    internal partial class TextMarkerLayer : IDisposable, ITextEnhancements, IAttachable, IThreadAware
    {
        // Backing store for the view property; assigned only by the enabled branch of the
        // constructor, so it stays null on a disabled instance.
        private IWpfTextView viewField;
        // The "PostSharp" adornment layer, fetched on the first AddAdornmentsAsync call; null
        // until then, and reset to null whenever fetching it or the outlining manager fails, so
        // the next redraw retries.
        [Reference] private IAdornmentLayer layer;
        private TextMarkerManager textMarkerManagerField;
        // Quiet period of 0.5 s (set in the constructor); each Restart postpones the tick, so a
        // burst of layout changes yields one OnLayoutChangedDelayed call.
        [Reference] private readonly QuietPeriodTimer layoutChangedTimer;
        // Quiet period of 5 s; every buffer change restarts it, so the cache is dropped only after
        // edits pause for that long.
        [Reference] private readonly QuietPeriodTimer bufferChangedTimer;
        // Backing store of the span cache; null means stale, and ScanSnapshot rebuilds it on the
        // next draw or lookup. Only the two location accessors' SetValue methods write it.
        private AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> enhancedSpansField;
        [Reference] private readonly DocumentInfo @document;
        private IOutliningManager outliningManagerField;
        // Hierarchy id of the active project last seen by OnLayoutChanged; a different non-null id
        // invalidates the cache.
        private string currentHierarchyId;
        // Set when the package was not fully initialized at construction; Dispose and
        // GetEnhancedCodeElementAtPosition then return at once.
        private bool disabled;
        // Filled from TextMarkerLayerAspects in the constructor when null; the thread-aware
        // members of this class forward to it.
        [NonSerialized] private ThreadAffineAttribute threadAffineAspect;
        // Filled from TextMarkerLayerAspects in the constructor when null; the aggregation members
        // and the enhancedSpans setter forward to it.
        [NonSerialized] private AggregatableAttribute aggregatableAspect;

        // Tick handler of bufferChangedTimer. It does not run the work itself: it packs sender and
        // e into interception arguments, attaches BufferChangedBinding, and hands everything to
        // LayerGuiDispatch.OnInvoke. The binding's Invoke is what calls
        // OnBufferChangedDelayedInternal with the unpacked arguments.
        [DebuggerTargetMethod(100664414), DebuggerBindingMethod(100664443)] private void @OnBufferChangedDelayed(object sender, EventArgs e)
        {
            try
            {
                TextMarkerLayer @__thisLocal = this;
                MethodBinding @__bindingLocal;
                MethodInterceptionArgsImpl @__argsLocal;
                // Arguments are boxed into an Arguments<object, EventArgs> so the binding can cast
                // them back in the same order: Arg0 is the sender, Arg1 the event args.
                @__argsLocal = new MethodInterceptionArgsImpl(@__thisLocal, new Arguments<object, EventArgs>() {
                    Arg0 = sender, 
                    Arg1 = e
                });
                @__argsLocal.DeclarationIdentifier = new DeclarationIdentifier(8215407087240282113L);
                @__bindingLocal = null;
                // The binding singleton decides which method the dispatch ends up running;
                // swapping it would redirect the tick.
                @__argsLocal.TypedBinding = BufferChangedBinding.singleton;
                TextMarkerLayerAspects.LayerGuiDispatch.OnInvoke(@__argsLocal);
            }
            finally
            {
            }
        }

        // Drops the whole span cache so the next ScanSnapshot maps fresh parse results, then
        // restarts the layout timer so a redraw follows. For example, if typing stops at time t
        // and no layout change intervenes, the cache clears at t+5 s and markers redraw around
        // t+5.5 s.
        [DebuggerSourceMethod(100664380)] private void @OnBufferChangedDelayedInternal(object sender, EventArgs e)
        {
            PostSharp.Settings.TraceUtility.TraceInformation("TextMarkerLayer.OnBufferChangedDelayed");
            PostSharp.Settings.TraceUtility.TraceInformation("Invalidating enhanced spans.");
            this.@enhancedSpans = null;
            this.@layoutChangedTimer.Restart();
        }

        // Tick handler of layoutChangedTimer; same packing as OnBufferChangedDelayed, but routed
        // through LayerGuiDispatchSecond with LayoutChangedBinding, which ends in
        // OnLayoutChangedDelayedInternal.
        [DebuggerTargetMethod(100664415), DebuggerBindingMethod(100664446)] private void @OnLayoutChangedDelayed(object sender, EventArgs e)
        {
            try
            {
                TextMarkerLayer @__thisLocal = this;
                MethodBinding @__bindingLocal;
                MethodInterceptionArgsImpl @__argsLocal;
                @__argsLocal = new MethodInterceptionArgsImpl(@__thisLocal, new Arguments<object, EventArgs>() {
                    Arg0 = sender, 
                    Arg1 = e
                });
                @__argsLocal.DeclarationIdentifier = new DeclarationIdentifier(8215407087240282114L);
                @__bindingLocal = null;
                @__argsLocal.TypedBinding = LayoutChangedBinding.singleton;
                TextMarkerLayerAspects.LayerGuiDispatchSecond.OnInvoke(@__argsLocal);
            }
            finally
            {
            }
        }

        // Starts AddAdornmentsAsync without awaiting it, so the tick returns before the redraw
        // finishes.
        [DebuggerSourceMethod(100664381)] private void @OnLayoutChangedDelayedInternal(object sender, EventArgs e)
        {
            PostSharp.Settings.TraceUtility.TraceInformation("TextMarkerLayer.OnLayoutChangedDelayed");
            this.AddAdornmentsAsync();
        }

        // Subscribed to TextBuffer.ChangedLowPriority; restarting the 5 s timer collapses a run of
        // edits into one delayed invalidation.
        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            try
            {
                this.bufferChangedTimer.Restart();
            }
            catch (Exception exception)
            {
                // Only Method and Exception are filled in; the instance and arguments are passed
                // as null to LayerExceptionHandler.
                MethodExecutionArgs args = new MethodExecutionArgs(null, null);
                args.Method = TextMarkerLayerAspects.OnBufferChangedMethod;
                args.Exception = exception;
                TextMarkerLayerAspects.LayerExceptionHandler.OnException(args);
                // The handler picks the outcome: Continue or Return swallow the exception;
                // ThrowException throws whatever args.Exception now holds; any other value
                // rethrows the original with its stack.
                switch (args.FlowBehavior)
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        args.Exception = null;
                        return;
                    case FlowBehavior.ThrowException:
                        throw args.Exception;
                    default:
                        throw;
                }
            }
        }

        // Handles two cases. A change of active project invalidates the cache and schedules a
        // redraw. Otherwise, a redraw is scheduled only when some lines were newly formatted. For
        // example, scrolling that brings new lines into view restarts the 0.5 s timer, while a
        // layout pass with no new or reformatted lines and the same project does nothing.
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            try
            {
                string hierarchyId = DteHelpers.GetHierarchyId(DteHelpers.GetActiveProject(this.document.ProjectInfo.VsHierarchy));
                // A null id never invalidates. The first non-null id, say "A", is stored and
                // invalidates once; later layouts with "A" fall through to the line check.
                if (hierarchyId != null && (this.currentHierarchyId == null || hierarchyId != this.currentHierarchyId))
                {
                    this.currentHierarchyId = hierarchyId;
                    PostSharp.Settings.TraceUtility.TraceInformation("Invalidating enhanced spans.");
                    this.enhancedSpans = null;
                    this.layoutChangedTimer.Restart();
                }
                else if (e.NewOrReformattedLines.Count != 0)
                {
                    this.layoutChangedTimer.Restart();
                }
            }
            catch (Exception exception)
            {
                MethodExecutionArgs args = new MethodExecutionArgs(null, null);
                args.Method = TextMarkerLayerAspects.OnLayoutChangedMethod;
                args.Exception = exception;
                TextMarkerLayerAspects.LayerExceptionHandlerSecond.OnException(args);
                switch (args.FlowBehavior)
                {
                    case FlowBehavior.Continue:
                    case FlowBehavior.Return:
                        args.Exception = null;
                        return;
                    case FlowBehavior.ThrowException:
                        throw args.Exception;
                    default:
                        throw;
                }
            }
        }

        // Returns the instance that the enabled constructor stored in the view's property bag
        // under typeof(TextMarkerLayer). The result is null for a view with no such entry, such as
        // one whose layer was disabled or disposed.
        public static TextMarkerLayer GetLayer(ITextView view)
        {
            TextMarkerLayer textMarkerLayer;
            view.Properties.TryGetProperty(typeof(TextMarkerLayer), out textMarkerLayer);
            return textMarkerLayer;
        }

        // Awaits the parsed elements, ensures the adornment layer and outlining manager exist,
        // clears old markers, makes sure the cache is built, then draws one line per cached span
        // in the current snapshot. The await sits outside the try, so an exception from the
        // parsing service surfaces through the returned task, whereas ObjectDisposedException and
        // NullReferenceException thrown after it end the redraw silently.
        private async Task AddAdornmentsAsync()
        {
            // CancellationToken.None means this wait cannot be cancelled from here.
            ICollection<EnhancedCodeElement> enhancedCodeElements = await this.textMarkerManager.CodeParsingService.GetEnhancedCodeElements(this.document, CancellationToken.None);
            try
            {
                if (this.layer == null)
                {
                    try
                    {
                        // The layer and the outlining manager are fetched together. If either step
                        // throws, including the outliningManager setter rejecting a null manager,
                        // the catch resets layer to null and the method returns after tracing an
                        // error.
                        this.layer = this.view.GetAdornmentLayer("PostSharp");
                        // The outlining service is read from the view's property bag under
                        // TextMarkerLayerFactory.OutliningManagerProperty; a missing key or wrong
                        // type throws and is handled by the catch below.
                        IOutliningManagerService outliningManagerService = (IOutliningManagerService) this.layer.TextView.Properties[TextMarkerLayerFactory.OutliningManagerProperty];
                        this.outliningManager = outliningManagerService.GetOutliningManager(this.view);
                    }
                    catch
                    {
                        this.layer = null;
                    }

                    if (this.layer == null)
                    {
                        PostSharp.Settings.TraceUtility.TraceError("Cannot get the adornment layer named 'PostSharp'.");
                        return;
                    }
                }

                ITextSnapshot textSnapshot = this.view.TextSnapshot;
                if (textSnapshot == null)
                {
                    PostSharp.Settings.TraceUtility.TraceWarning("textSnapshot is null");
                    return;
                }

                IWpfTextViewLineCollection textViewLines = this.view.TextViewLines;
                if (textViewLines == null)
                {
                    PostSharp.Settings.TraceUtility.TraceWarning("textViewLines is null");
                    return;
                }

                // Markers are cleared before scanning, so stale markers vanish even when
                // ScanSnapshot returns false and nothing new is drawn.
                this.layer.RemoveAllAdornments();

                // False means the cache is empty or the parse results did not fit this snapshot;
                // in the latter case the cache is null again and the next call rescans.
                if (!this.ScanSnapshot(textSnapshot, enhancedCodeElements))
                    return;

                // ScanSnapshot only returns true with a non-null cache; this guards that contract.
                if (this.enhancedSpans == null)
                    throw new PostSharp.Sdk.AssertionFailedException("this.enhancedSpans may not be null.");

                foreach (KeyValuePair<ITrackingSpan, EnhancedCodeElement> pair in this.enhancedSpans)
                {
                    // The tracking span is projected onto the current snapshot, so a marker
                    // follows text inserted or deleted since the scan.
                    SnapshotSpan span = new SnapshotSpan(textSnapshot, pair.Key.GetSpan(textSnapshot));
                    // Spans touching a collapsed outlining region are skipped, so no marker is
                    // drawn over hidden text.
                    IEnumerable<ICollapsed> collapsedRegions = this.outliningManager.GetCollapsedRegions(span, true);
                    if (collapsedRegions != null && collapsedRegions.Any())
                        continue;

                    // No geometry can be built for spans outside the formatted view lines; those
                    // are skipped.
                    Geometry geometry = textViewLines.GetMarkerGeometry(span);
                    if (geometry == null)
                        continue;

                    // A horizontal 1-pixel line across the span's bounds, 2 pixels above their
                    // bottom; for bounds with Left 10, Right 60 and Bottom 30, it runs from (10,
                    // 28) to (60, 28).
                    Line line = new Line
                    {
                        X1 = geometry.Bounds.Left,
                        Y1 = geometry.Bounds.Bottom - 2,
                        X2 = geometry.Bounds.Right,
                        Y2 = geometry.Bounds.Bottom - 2,
                        Stroke = Brushes.LightSteelBlue,
                        SnapsToDevicePixels = true,
                        StrokeThickness = 1
                    };

                    // Dashed when the element's aspects are non-null and none is a transformation;
                    // an empty aspect list also gives a dashed line, a null list a solid one.
                    if (pair.Value.Aspects != null && !pair.Value.Aspects.Any(aspect => aspect.IsTransformation))
                    {
                        // Dash and gap lengths are in multiples of the stroke thickness, here 1
                        // pixel.
                        line.StrokeDashArray = new DoubleCollection(new double[] { 1, 0.5, 1 });
                    }

                    PostSharp.Settings.TraceUtility.TraceInformation("Adding adornment");
                    // TextRelative positioning tied to the span lets the editor move the marker
                    // with its text and drop it when that text is removed.
                    this.layer.AddAdornment(AdornmentPositioningBehavior.TextRelative, span, null, line, null);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
        }

        private bool ScanSnapshot(ITextSnapshot textSnapshot, ICollection<EnhancedCodeElement> enhancedCodeElements)
        {
            if (this.enhancedSpans == null)
            {
                PostSharp.Settings.TraceUtility.TraceInformation("{0} - Scanning file for enhanced code elements.", DateTime.Now);
                // Assigning through the enhancedSpans property routes the new dictionary through
                // aggregatableAspect.OnSetValue.
                this.enhancedSpans = new AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>();

                // A null or empty input leaves an empty cache and returns true without raising
                // Changed; later calls see Count 0 and return false.
                if (enhancedCodeElements == null || enhancedCodeElements.Count == 0)
                    return true;

                foreach (EnhancedCodeElement enhancedCodeElement in enhancedCodeElements)
                {
                    if (enhancedCodeElement.TextBufferRange == null)
                        continue;

                    // Converts the 1-based line from the range to the snapshot's 0-based
                    // numbering.
                    int lineNumber = enhancedCodeElement.TextBufferRange.Line - 1;
                    ITextSnapshotLine snapshotLine;
                    try
                    {
                        snapshotLine = textSnapshot.GetLineFromLineNumber(lineNumber);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A line beyond the snapshot means the results describe different text;
                        // the partial cache is discarded so a later call can rescan.
                        this.enhancedSpans = null;
                        return false;
                    }

                    if (snapshotLine == null)
                    {
                        PostSharp.Settings.TraceUtility.TraceWarning("Cannot get line {0}.", lineNumber);
                        continue;
                    }

                    int lineStart = snapshotLine.Start.Position;
                    // Columns are 1-based too, so one is subtracted from each column before adding
                    // it to the line's start position.
                    Span span = Span.FromBounds(lineStart + enhancedCodeElement.TextBufferRange.StartColumn - 1, lineStart + enhancedCodeElement.TextBufferRange.EndColumn - 1);
                    ITrackingSpan trackingSpan;
                    try
                    {
                        // EdgeInclusive makes the span grow when text is inserted at either edge;
                        // UndoRedo fidelity lets it return to its old extent when an edit is
                        // undone.
                        trackingSpan = textSnapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.UndoRedo);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // The computed span ran past the snapshot's end; the cache is discarded as
                        // above.
                        this.enhancedSpans = null;
                        return false;
                    }

                    this.enhancedSpans.Add(trackingSpan, enhancedCodeElement);
                }

                PostSharp.Settings.TraceUtility.TraceInformation("{0} enhanced code element(s) found.", this.enhancedSpans.Count);

                // Raised after every completed rebuild from a non-empty element collection, even
                // when all elements were skipped and nothing was added.
                if (this.Changed != null)
                    this.Changed(this, EventArgs.Empty);
            }

            return this.enhancedSpans.Count != 0;
        }

        // Clears the current markers at once, then redraws using the existing cache; the cache is
        // not invalidated, so new spans appear only if it was already null.
        public Task UpdateAsync()
        {
            if (this.layer != null)
                this.layer.RemoveAllAdornments();

            return this.AddAdornmentsAsync();
        }

        // Finds the cached element whose current span contains position; spans are half-open, so
        // [44, 48) matches 44 through 47 but not 48. If several spans contain the position, the
        // last one enumerated wins. Both outputs are null when nothing matches.
        public void GetEnhancedCodeElementAtPosition(int position, out EnhancedCodeElement enhancedCodeElement, out ITrackingSpan trackingSpan)
        {
            if (this.disabled)
            {
                enhancedCodeElement = null;
                trackingSpan = null;
                return;
            }

            enhancedCodeElement = null;
            trackingSpan = null;

            ICollection<EnhancedCodeElement> enhancedCodeElements;
            // TryGetEnhancedCodeElements does not wait for parsing; only results already available
            // are used.
            this.textMarkerManager.CodeParsingService.TryGetEnhancedCodeElements(this.document, default(CancellationToken), out enhancedCodeElements);

            // With no parse results and no cache there is nothing to map.
            if (enhancedCodeElements == null && this.enhancedSpans == null)
                return;

            // An existing cache is reused as is; fresh parse results are only consulted when the
            // cache was invalidated.
            if (!this.ScanSnapshot(this.view.TextSnapshot, enhancedCodeElements))
                return;

            foreach (KeyValuePair<ITrackingSpan, EnhancedCodeElement> pair in this.enhancedSpans)
            {
                if (pair.Key.GetSpan(this.view.TextSnapshot).Contains(position))
                {
                    trackingSpan = pair.Key;
                    enhancedCodeElement = pair.Value;
                }
            }
        }

        // Raised by ScanSnapshot after it rebuilds the cache.
        public event EventHandler Changed;

        // Unsubscribes from the view, removes the property-bag entry so GetLayer returns null
        // afterwards, disposes both timers and clears the markers.
        public void Dispose()
        {
            if (this.disabled)
                return;

            if (this.view != null)
            {
                this.view.TextBuffer.ChangedLowPriority -= this.OnBufferChanged;
                this.view.LayoutChanged -= this.OnLayoutChanged;
                this.view.Properties.RemoveProperty(typeof(TextMarkerLayer));
            }

            this.bufferChangedTimer.Dispose();
            this.layoutChangedTimer.Dispose();

            if (this.layer != null)
                this.layer.RemoveAllAdornments();
        }

        // This member and those below route thread-affinity and aggregation callbacks to the two
        // aspect instances, so they depend on the constructor having filled both fields.
        [DebuggerTargetMethod(100664410), DebuggerAspectGeneratedCode] protected virtual void OnParentChanged()
        {
            this.threadAffineAspect.OnParentChanged();
        }

        [DebuggerAspectGeneratedCode] protected virtual void OnChildDetached(object child, ChildInfo childInfo)
        {
            this.aggregatableAspect.OnChildDetached(child, childInfo);
        }

        [DebuggerTargetMethod(100664408), DebuggerAspectGeneratedCode] protected virtual void OnChildAttached(object child, ChildInfo childInfo)
        {
            this.threadAffineAspect.OnChildAttached(child, childInfo);
        }

        [DebuggerAspectGeneratedCode] protected virtual void OnAncestorChanged(AncestorChangedEventArgs args)
        {
            this.aggregatableAspect.OnAncestorChanged(args);
        }

        // Child traversal is answered entirely by the aggregatable aspect.
        [DebuggerAspectGeneratedCode] protected virtual bool VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return this.aggregatableAspect.VisitChildren(visitor, options, state);
        }

        [DebuggerAspectGeneratedCode] protected virtual bool VisitChildrenCore(ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return this.aggregatableAspect.VisitChildrenCore(visitor, options, state);
        }

        // Attaching to and detaching from a parent are explicit interface members forwarded to the
        // aggregatable aspect.
        [DebuggerAspectGeneratedCode] bool IAttachable.AttachToParent(RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState)
        {
            return ((IAttachable) this.aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
        }

        [DebuggerAspectGeneratedCode] bool IAttachable.DetachFromParent()
        {
            return ((IAttachable) this.aggregatableAspect).DetachFromParent();
        }

        [DebuggerAspectGeneratedCode] void IAttachable.OnDeserialization(object caller)
        {
            ((IAttachable) this.aggregatableAspect).OnDeserialization(caller);
        }

        // The parent object and parent relationship come from the aggregatable aspect; this class
        // stores no parent itself.
        object IAggregatable.Parent
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IAggregatable) this.aggregatableAspect).Parent; }
        }

        // Handlers are added to and removed from the aspect's event, so subscribers are notified
        // by the aspect.
        event EventHandler IAggregatable.ParentChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ((IAggregatable) this.aggregatableAspect).ParentChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ((IAggregatable) this.aggregatableAspect).ParentChanged -= value; }
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            [DebuggerAspectGeneratedCode]
            add { ((IAggregatable) this.aggregatableAspect).AncestorChanged += value; }
            [DebuggerAspectGeneratedCode]
            remove { ((IAggregatable) this.aggregatableAspect).AncestorChanged -= value; }
        }

        RelationshipKind IAggregatable.ParentRelationship
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IAggregatable) this.aggregatableAspect).ParentRelationship; }
        }

        [DebuggerAspectGeneratedCode] bool IAggregatable.VisitChildren(ChildVisitor visitor, ChildVisitorOptions options, object state)
        {
            return ((IAggregatable) this.aggregatableAspect).VisitChildren(visitor, options, state);
        }

        // Forwards a child attachment to the aggregatable aspect, while the protected
        // OnChildAttached above goes to the thread-affine aspect.
        [DebuggerSourceMethod(100664394)] private void @PostSharpVisualStudioViewMarkersTextMarkerLayer_AttachAggregateChild(object child, ChildInfo childInfo)
        {
            this.aggregatableAspect.OnChildAttached(child, childInfo);
        }

        // Exposes the thread-affine aspect's thread-aware implementation.
        [PostSharp.Constraints.Internal(AttributeId = -9126100457366996687L), DebuggerAspectGeneratedCode] protected virtual ThreadAwareAttribute __GetThreadAwareImpl()
        {
            return this.threadAffineAspect.__GetThreadAwareImpl();
        }

        // Routes a parent change to the aggregatable aspect; OnParentChanged above routes it to
        // the thread-affine aspect instead.
        [DebuggerSourceMethod(100664392)] private void @PostSharpVisualStudioViewMarkersTextMarkerLayer_OnParentChangedEx()
        {
            this.aggregatableAspect.OnParentChanged();
        }

        // Concurrency controller changes and queries are forwarded to the thread-affine aspect.
        [DebuggerAspectGeneratedCode] void IThreadAware.OnParentControllerChanged(IConcurrencyController parentController)
        {
            ((IThreadAware) this.threadAffineAspect).OnParentControllerChanged(parentController);
        }

        IConcurrencyController IThreadAware.ConcurrencyController
        {
            [DebuggerAspectGeneratedCode]
            get { return ((IThreadAware) this.threadAffineAspect).ConcurrencyController; }
        }

        // The getter returns the backing field. The setter asks ViewPropertyRequired to validate
        // the value and throws the exception it returns, so a rejected value never reaches the
        // field.
        [Required()] [Reference()] [DebuggerAspectGeneratedCode] private IWpfTextView @view
        {
            [DebuggerAspectGeneratedCode]
            get
            {
                try
                {
                    IWpfTextView retval;
                    retval = this.viewField;
                    return retval;
                }
                finally
                {
                }
            }

            [DebuggerAspectGeneratedCode]
            set
            {
                try
                {
                    Exception ex = TextMarkerLayerAspects.ViewPropertyRequired.ValidateValueObject(value, "view", LocationKind.Field, LocationValidationContext.Precondition);
                    if (ex != null)
                        throw ex;
                    this.viewField = value;
                }
                finally
                {
                }
            }
        }

        [Required()] [Reference()] [DebuggerAspectGeneratedCode] private TextMarkerManager @textMarkerManager
        {
            [DebuggerAspectGeneratedCode]
            get
            {
                try
                {
                    TextMarkerManager retval;
                    retval = this.textMarkerManagerField;
                    return retval;
                }
                finally
                {
                }
            }

            [DebuggerAspectGeneratedCode]
            set
            {
                try
                {
                    Exception ex = TextMarkerLayerAspects.TextMarkerManagerPropertyRequired.ValidateValueObject(value, "textMarkerManager", LocationKind.Field, LocationValidationContext.Precondition);
                    if (ex != null)
                        throw ex;
                    this.textMarkerManagerField = value;
                }
                finally
                {
                }
            }
        }

        // The setter never writes the field itself. It passes the value to
        // aggregatableAspect.OnSetValue together with EnhancedSpansAccessor, whose SetValue is the
        // writer of enhancedSpansField.
        [DebuggerAspectGeneratedCode] [Child(ItemsRelationship = RelationshipKind.Reference)] private AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> @enhancedSpans
        {
            [DebuggerAspectGeneratedCode]
            get
            {
                try
                {
                    AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> retval;
                    retval = this.enhancedSpansField;
                    return retval;
                }
                finally
                {
                }
            }

            [DebuggerAspectGeneratedCode]
            set
            {
                try
                {
                    try
                    {
                        AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> __value = value;
                        this.aggregatableAspect.OnSetValue<AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>>(EnhancedSpansAccessor.singleton, __value, new DeclarationIdentifier(8215407087240282115L));
                    }
                    finally
                    {
                    }
                }
                finally
                {
                }
            }
        }

        // Same validation pattern as view; a null manager from GetOutliningManager is rejected
        // here, which makes AddAdornmentsAsync drop the layer and retry later.
        [Required()] [DebuggerAspectGeneratedCode] [Reference()] private IOutliningManager @outliningManager
        {
            [DebuggerAspectGeneratedCode]
            get
            {
                try
                {
                    IOutliningManager retval;
                    retval = this.outliningManagerField;
                    return retval;
                }
                finally
                {
                }
            }

            [DebuggerAspectGeneratedCode]
            set
            {
                try
                {
                    Exception ex = TextMarkerLayerAspects.OutliningManagerPropertyRequired.ValidateValueObject(value, "outliningManager", LocationKind.Field, LocationValidationContext.Precondition);
                    if (ex != null)
                        throw ex;
                    this.outliningManagerField = value;
                }
                finally
                {
                }
            }
        }

        // Initializes the persistable fields with the Manual reason.
        [DebuggerAspectGeneratedCode] protected virtual void InitializeAspects()
        {
            this.@InitializePersistableFields(PostSharp.Aspects.Advices.AspectInitializationReason.Manual);
        }

        // After the shallow copy, the clone reinitializes its persistable fields and lets each of
        // its aspects copy state from the source's aspect.
        [DebuggerAspectGeneratedCode] protected virtual object MemberwiseClone()
        {
            TextMarkerLayer retval;
            retval = (TextMarkerLayer) base.MemberwiseClone();
            retval.@InitializePersistableFields(PostSharp.Aspects.Advices.AspectInitializationReason.Clone);
            retval.aggregatableAspect.OnCloned(this.aggregatableAspect);
            retval.threadAffineAspect.OnCloned(this.threadAffineAspect);
            return retval;
        }

        // Notifies the aggregatable aspect before the thread-affine one.
        [DebuggerAspectGeneratedCode] protected virtual void OnInstanceConstructed()
        {
            this.aggregatableAspect.OnInstanceConstructed();
            this.threadAffineAspect.OnInstanceConstructed();
        }

        // Runs TextMarkerLayerAspects.Initialize before any instance or static member of this
        // class is used.
        [DebuggerAspectGeneratedCode] static TextMarkerLayer()
        {
            TextMarkerLayerAspects.Initialize();
        }

        // Order matters: the aspect fields are set first, because the enhancedSpans setter and the
        // forwarding members need them. Timers and persistable fields come next, then each
        // parameter is validated and the returned exception is thrown. Only after that does the
        // instance either disable itself or wire up to the view.
        protected TextMarkerLayer(TextMarkerManager textMarkerManager, DocumentInfo document, IWpfTextView view, PostSharp.Aspects.ConstructorDepth @__depth)
        {
            // The fields are only filled when still null.
            if (this.aggregatableAspect == null)
                this.aggregatableAspect = TextMarkerLayerAspects.LayerAggregatable;
            if (this.threadAffineAspect == null)
                this.threadAffineAspect = TextMarkerLayerAspects.LayerThreadAffine;
            // Timers are created in both branches; in the disabled branch nothing subscribes to
            // their ticks.
            this.layoutChangedTimer = new QuietPeriodTimer(TimeSpan.FromSeconds(0.5));
            this.bufferChangedTimer = new QuietPeriodTimer(TimeSpan.FromSeconds(5));
            this.@InitializePersistableFields(PostSharp.Aspects.Advices.AspectInitializationReason.Constructor);
            // The null checks run before the instance is registered or subscribed, so a rejected
            // argument leaves nothing attached to the view.
            Exception ex2 = TextMarkerLayerAspects.ManagerParameterRequired.ValidateValueObject(textMarkerManager, "textMarkerManager", LocationKind.Parameter, LocationValidationContext.Precondition);
            if (ex2 != null)
                throw ex2;
            Exception ex3 = TextMarkerLayerAspects.DocumentParameterRequired.ValidateValueObject(document, "document", LocationKind.Parameter, LocationValidationContext.Precondition);
            if (ex3 != null)
                throw ex3;
            Exception ex4 = TextMarkerLayerAspects.ViewParameterRequired.ValidateValueObject(view, "view", LocationKind.Parameter, LocationValidationContext.Precondition);
            if (ex4 != null)
                throw ex4;
            PostSharp.Settings.TraceUtility.TraceInformation("Instantiating TextMarkerLayer.");
            // When disabled, view, textMarkerManager and document stay unset and the instance is
            // not stored in the view's properties.
            if (!VsPackageInitializationHandler.FullyInitialized)
            {
                this.disabled = true;
            }
            else
            {
                this.view = view;
                this.textMarkerManager = textMarkerManager;
                this.document = document;
                // Buffer edits feed the 5 s timer; layout changes feed the 0.5 s timer through
                // OnLayoutChanged.
                this.view.TextBuffer.ChangedLowPriority += this.@OnBufferChanged;
                this.layoutChangedTimer.Tick += this.@OnLayoutChangedDelayed;
                this.bufferChangedTimer.Tick += this.@OnBufferChangedDelayed;
                this.view.LayoutChanged += this.@OnLayoutChanged;
                // Registration lets GetLayer find this instance; Dispose removes it.
                view.Properties[typeof(TextMarkerLayer)] = this;
            }
            // OnInstanceConstructed runs only when the depth argument is zero.
            if (@__depth.IsZero)
                this.OnInstanceConstructed();
        }

        // Reads and writes enhancedSpansField directly, bypassing the property setter and its call
        // into the aggregatable aspect.
        [DebuggerAspectGeneratedCode] private sealed class EnhancedSpansLocation : LocationBinding<AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>>
        {
            public static EnhancedSpansLocation singleton;
            private static LocationInfo locationInfo;

            private EnhancedSpansLocation()
            {
            }

            static EnhancedSpansLocation()
            {
                // The location is resolved by reflection from the private get_enhancedSpans and
                // set_enhancedSpans accessors, so renaming the property or changing its type
                // breaks these lookups.
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(TextMarkerLayer),
                    typeof(TextMarkerLayer).GetMethod("get_enhancedSpans", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null),
                    typeof(TextMarkerLayer).GetMethod("set_enhancedSpans", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>) }, null));
                singleton = new EnhancedSpansLocation();
            }

            public override DeclarationIdentifier DeclarationIdentifier
            {
                // Same identifier as EnhancedSpansAccessor and the enhancedSpans setter, so all
                // three refer to one location.
                get { return new DeclarationIdentifier(8215407087240282115L); }
            }

            public override LocationInfo LocationInfo
            {
                get { return locationInfo; }
            }

            /// <summary>
            /// The instance passed in must be a TextMarkerLayer; the cast throws otherwise.
            /// </summary>
            public override AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs)
            {
                return ((TextMarkerLayer) instance).enhancedSpansField;
            }

            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> value, object aspectArgs)
            {
                ((TextMarkerLayer) instance).enhancedSpansField = value;
            }
        }

        // Unpacks the intercepted call of OnBufferChangedDelayed: casts the instance and the boxed
        // arguments back and invokes OnBufferChangedDelayedInternal.
        [DebuggerAspectGeneratedCode] private sealed class BufferChangedBinding : MethodBinding
        {
            private BufferChangedBinding()
            {
            }

            public static BufferChangedBinding singleton = new BufferChangedBinding();

            [DebuggerAspectGeneratedCode] public override void Invoke(ref object instance, PostSharp.Aspects.Arguments arguments, object aspectArgs)
            {
                TextMarkerLayer layer = (TextMarkerLayer) instance;
                // The cast assumes the two-argument packing made in OnBufferChangedDelayed; other
                // argument shapes throw InvalidCastException.
                Arguments<object, EventArgs> typedArguments = (Arguments<object, EventArgs>) arguments;
                layer.OnBufferChangedDelayedInternal(typedArguments.Arg0, typedArguments.Arg1);
            }
        }

        // Same unpacking for OnLayoutChangedDelayed, ending in OnLayoutChangedDelayedInternal.
        [DebuggerAspectGeneratedCode] private sealed class LayoutChangedBinding : MethodBinding
        {
            private LayoutChangedBinding()
            {
            }

            public static LayoutChangedBinding singleton = new LayoutChangedBinding();

            [DebuggerAspectGeneratedCode] public override void Invoke(ref object instance, PostSharp.Aspects.Arguments arguments, object aspectArgs)
            {
                TextMarkerLayer layer = (TextMarkerLayer) instance;
                Arguments<object, EventArgs> typedArguments = (Arguments<object, EventArgs>) arguments;
                layer.OnLayoutChangedDelayedInternal(typedArguments.Arg0, typedArguments.Arg1);
            }
        }

        // The accessor handed to aggregatableAspect.OnSetValue by the enhancedSpans setter; its
        // SetValue performs the actual field write.
        [DebuggerAspectGeneratedCode] private sealed class EnhancedSpansAccessor : LocationBinding<AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>>
        {
            public static EnhancedSpansAccessor singleton;
            private static LocationInfo locationInfo;

            private EnhancedSpansAccessor()
            {
            }

            static EnhancedSpansAccessor()
            {
                locationInfo = ReflectionHelper.GetLocation(
                    typeof(TextMarkerLayer),
                    typeof(TextMarkerLayer).GetMethod("get_enhancedSpans", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null),
                    typeof(TextMarkerLayer).GetMethod("set_enhancedSpans", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(AdvisableDictionary<ITrackingSpan, EnhancedCodeElement>) }, null));
                singleton = new EnhancedSpansAccessor();
            }

            public override DeclarationIdentifier DeclarationIdentifier
            {
                get { return new DeclarationIdentifier(8215407087240282115L); }
            }

            public override LocationInfo LocationInfo
            {
                get { return locationInfo; }
            }

            /// <summary>
            /// Returns the raw backing field without going through the getter.
            /// </summary>
            public override AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> GetValue(ref object instance, PostSharp.Aspects.Arguments index, object aspectArgs)
            {
                AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> value = ((TextMarkerLayer) instance).enhancedSpansField;
                return value;
            }

            /// <summary>
            /// Writes the field directly; calling the enhancedSpans setter here instead would loop
            /// back into OnSetValue.
            /// </summary>
            public override void SetValue(ref object instance, PostSharp.Aspects.Arguments index, AdvisableDictionary<ITrackingSpan, EnhancedCodeElement> value, object aspectArgs)
            {
                ((TextMarkerLayer) instance).enhancedSpansField = value;
            }
        }
    }
}
