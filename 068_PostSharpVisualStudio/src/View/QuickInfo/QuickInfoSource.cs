/*
 * Adds tooltip content for the code element under the hover point, but only when the editor
 * options enable tooltips. The trigger point is looked up in the view's marker layer, which gives
 * an enhanced code element and the span it covers. Subclasses then choose one of two paths: mouse
 * tracking through EnableMouseTracking, or content built at once into the panel returned by
 * CreateStackPanel. Each content element gets a Loaded handler that walks up the visual tree and
 * restyles the list box items that enclose it. The two services are supplied by MEF imports.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickInfo;
using PostSharp.VisualStudio.View.Markers;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    /// <summary>
    /// Base abstract class for <see cref="IQuickInfoSource"/> implementations.
    /// </summary>
    [ThreadAffine]
    internal abstract class QuickInfoSource : IQuickInfoSource
    {
        #region Import 

        [ Import]
        [Reference]
        private IQuickInfoContentProvider quickInfoContentProvider;

        [ Import]
        [Reference]
        private IOptionsService optionsService;
   
       #endregion 
        /// <summary>
        /// Performs real processing of a <see cref="AugmentQuickInfoSession"/>.
        /// </summary>
        /// <param name="session">See <see cref="IQuickInfoSource.AugmentQuickInfoSession"/>.</param>
        /// <param name="quickInfoContent">See <see cref="IQuickInfoSource.AugmentQuickInfoSession"/>.</param>
        /// <param name="applicableToSpan">See <see cref="IQuickInfoSource.AugmentQuickInfoSession"/>.</param>
        public void AugmentQuickInfoSession( IQuickInfoSession session, IList<object> quickInfoContent,  out ITrackingSpan applicableToSpan )
        {
            // The out parameter must be assigned on every path, including each early return below.
            applicableToSpan = null;

            if ( this.optionsService.EditorOptions.ShowTooltips )
            {
                EnhancedCodeElement codeElement;

                // Without a marker layer on this view no enhanced element can be found, so nothing
                // is added.
                TextMarkerLayer layer = TextMarkerLayer.GetLayer( session.TextView );
                if ( layer == null )
                {
                    return;
                }

                // The trigger point is mapped to the view's current snapshot; if it does not map,
                // nothing is added.
                SnapshotPoint? positionOrNull = session.GetTriggerPoint( session.TextView.TextSnapshot );

                if ( !positionOrNull.HasValue )
                {
                    return;
                }

                // applicableToSpan keeps whatever the layer wrote, even when no element is found
                // and the method returns.
                layer.GetEnhancedCodeElementAtPosition( positionOrNull.Value.Position, out codeElement, out applicableToSpan );

                if ( codeElement == null )
                {
                    return;
                }
                

                // Tracking is used only when the subclass asks for it and the session follows the
                // mouse; on that path no content is added to quickInfoContent here.
                if ( this.RequiresMouseTracking && session.TrackMouse )
                {
                    this.EnableMouseTracking( session, applicableToSpan, positionOrNull.Value );
                }
                else
                {
                    StackPanel stackPanel = this.CreateStackPanel();
                
                    StackPanel mainStackPanel = stackPanel;
                    IEnumerable<UIElement> quickInfoElements = quickInfoContentProvider.GetQuickInfoContent( codeElement, session.Dismiss, true, CancellationToken.None );

                    // The foreach casts each UIElement to FrameworkElement, so an element of any
                    // other type throws InvalidCastException.
                    foreach ( FrameworkElement element in quickInfoElements)
                    {
                        element.Loaded += (
                            (o, a) =>        
                            {
                                // Workaround to avoid blue highlight when hovering over the item.
                                // obtain parent ListBox
                                for ( DependencyObject parent = VisualTreeHelper.GetParent( (DependencyObject) o ); parent != null; parent = VisualTreeHelper.GetParent( parent ) )
                                {
                                    ListBox lb = parent as ListBox;

                                    // The walk stops at the list named "lbItems", so that list and
                                    // any container above it keep their styles.
                                    if ( lb != null && lb.Name == "lbItems" )
                                    {
                                        break;
                                    }

                                    // Each ListBoxItem between the element and "lbItems" gets the
                                    // no-highlight style from the shared XAML resources.
                                    ListBoxItem lbi = parent as ListBoxItem;
                                    if ( lbi != null )
                                    {
                                        lbi.Style = (Style) XamlResources.Instance[ "NoHighlightListBoxItemStyle" ];
                                    }
                                }
                            }
                        );
                        mainStackPanel.Children.Add( element);

                    }
                    // All elements are placed in one panel, which is added as a single content
                    // item.
                    quickInfoContent.Add( mainStackPanel );
                }
            }
        }


        /// <summary>
        /// The base version does nothing, so a subclass that returns true from
        /// RequiresMouseTracking without overriding this adds no content on the tracking path.
        /// </summary>
        protected virtual void EnableMouseTracking( IQuickInfoSession session, ITrackingSpan applicableToSpan, SnapshotPoint point )
        {
            // Ignore.
        }

        /// <summary>
        /// Called on every non-tracking augmentation; the panel it returns receives the content
        /// elements.
        /// </summary>
        protected abstract StackPanel CreateStackPanel();

        protected abstract bool RequiresMouseTracking
        {
            get;
        }

        public void Dispose()
        {
        }
    }
}
