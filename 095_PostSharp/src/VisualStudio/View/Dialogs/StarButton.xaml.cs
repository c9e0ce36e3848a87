/*
 * A toggle button whose image fades between opacity levels: 1 when checked, 0.3 at rest, and 0.5
 * or 0.8 while the pointer is over it. Each check, uncheck or mouse transition picks a target
 * opacity and animates toward it.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PostSharp.VisualStudio.View.Dialogs
{
	[ThreadAffine]
	/// <summary>
	/// Interaction logic for StarButton.xaml
	/// </summary>
	public partial class StarButton : ToggleButton
	{
		public StarButton()
		{
			InitializeComponent();
			// Sets the first opacity directly, without animation.
			this.image.Opacity = GetOpacity();
		}

		protected override void OnChecked(RoutedEventArgs e)
		{
			AnimateOpacity(GetOpacity());
			base.OnChecked(e);
		}

		protected override void OnUnchecked(RoutedEventArgs e)
		{
			AnimateOpacity(GetOpacity());
			base.OnUnchecked(e);
		}

		private double GetOpacity()
		{
			// A null IsChecked counts as unchecked.
			if (IsChecked != null && IsChecked.Value)
			{
				return 1;
			}
			return IsMouseOver ? 0.5 : 0.3;
		}

		private void AnimateOpacity(double opacity)
		{
			// Skips the animation when the image is already at the target.
			if (Math.Abs(opacity - this.image.Opacity) < double.Epsilon)
			{
				return;
			}

			var opacityAnimation = new DoubleAnimation(this.image.Opacity, opacity, TimeSpan.FromSeconds(.1));
			this.image.BeginAnimation(OpacityProperty, opacityAnimation);
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			// Checked gives 0.8 on entering, not the 1 that GetOpacity returns; leaving restores
			// 1.
			AnimateOpacity(IsChecked != null && IsChecked.Value ? 0.8 : 0.5);
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			AnimateOpacity(GetOpacity());
			base.OnMouseLeave(e);
		}
	}
}
