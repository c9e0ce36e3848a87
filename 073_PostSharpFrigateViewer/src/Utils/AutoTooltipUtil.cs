/*
 * Attached boolean property for TextBlocks: setting it true turns on word-ellipsis trimming and
 * attaches a tooltip whose text is built lazily from the block's inlines, and it rebuilds that
 * tooltip on every size change. Setting it false only unsubscribes from size changes. Other
 * element types are ignored.
 */
using System;
using System.Linq;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PostSharp.Frigate.Viewer.Utils
{
	public class AutoTooltipUtil
	{
		public static readonly DependencyProperty AutoTooltipProperty =
			DependencyProperty.RegisterAttached( "AutoTooltip", typeof(bool), typeof(AutoTooltipUtil),
												new PropertyMetadata( false, OnAutoTooltipPropertyChanged ) );

		public static bool GetAutoTooltip( DependencyObject obj )
		{
			return (bool) obj.GetValue( AutoTooltipProperty );
		}

		public static void SetAutoTooltip( DependencyObject obj, bool value )
		{
			obj.SetValue( AutoTooltipProperty, value );
		}


		private static void OnAutoTooltipPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
		{
			if (d is TextBlock)
			{
				var textBlock = (TextBlock)d;

				// NewValue arrives boxed, so Equals(true) compares the bool value rather than the
				// reference.
				if (e.NewValue.Equals( true ))
				{
					textBlock.TextTrimming = TextTrimming.WordEllipsis;
					ComputeAutoTooltip( textBlock );
					// Each resize installs a fresh LazyTooltip, so the text is rebuilt from the
					// current inlines.
					textBlock.SizeChanged += TextBlock_SizeChanged;
				}
				else
				{
					textBlock.SizeChanged -= TextBlock_SizeChanged;
				}
			}
		}

		private static void TextBlock_SizeChanged( object sender, SizeChangedEventArgs e )
		{
			ComputeAutoTooltip( sender as TextBlock );
		}

		/// <summary>
		/// Walks inlines depth-first, appending Run text and recursing into Spans; other inline
		/// kinds add nothing. A Span holding Runs "a" and "b", then Run "c", yields "abc".
		/// </summary>
		private static void AppendTooltip( StringBuilder tooltipBuilder, InlineCollection inlines )
		{
			foreach ( Inline inline in inlines )
			{
				if ( inline is Run )
				{
					tooltipBuilder.Append( ((Run)inline).Text );
				}
				else if ( inline is Span )
				{
					AppendTooltip( tooltipBuilder, ((Span)inline).Inlines );
				}
			}
		}

		/// <summary>
		/// Used as tooltip content; its text is computed on the first ToString call and cached in
		/// value.
		/// </summary>
		private class LazyTooltip
		{
			string value = null;
			readonly TextBlock textBlock;

			public LazyTooltip( TextBlock textBlock )
			{
				this.textBlock = textBlock;
			}

			public override string ToString()
			{
				if (value == null)
				{
					StringBuilder tooltipBuilder = new StringBuilder();
					AppendTooltip(tooltipBuilder, this.textBlock.Inlines);
					value = tooltipBuilder.ToString();
				}
				return value;
			}
		}


		private static void ComputeAutoTooltip( TextBlock textBlock )
		{
			textBlock.SetValue(ToolTipService.ToolTipProperty, new LazyTooltip( textBlock ));

			ToolTipService.AddToolTipOpeningHandler( textBlock, DismissTooltipIfNoTrimming );
		}

		private static void DismissTooltipIfNoTrimming( object sender, System.Windows.Controls.ToolTipEventArgs toolTipEventArgs )
		{
			TextBlock textBlock = (TextBlock) toolTipEventArgs.OriginalSource;
			textBlock.FindParent<FrameworkElement>();
		}
	}
}
