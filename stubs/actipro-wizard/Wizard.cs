// Stands in for Actipro's WPF wizard (ActiproSoftware.Windows.Controls.Wizard; commercial, not served): a window,
// a wizard control that shows one page at a time and moves with the Next command, pages with a caption and a Next
// switch, command buttons, and the page-change events with their arguments. No Aero styling.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition( "http://schemas.actiprosoftware.com/winfx/xaml/wizard", "ActiproSoftware.Windows.Controls.Wizard" )]

namespace ActiproSoftware.Windows.Controls.Wizard
{
    public class AeroWizardWindow : Window
    {
    }

    [Flags]
    public enum WizardPageSelectionFlags
    {
        None = 0,
        Next = 1,
        Previous = 2,
        Finish = 4,
        Cancel = 8
    }

    public class WizardSelectedPageChangeEventArgs : RoutedEventArgs
    {
        public WizardSelectedPageChangeEventArgs( RoutedEvent routedEvent, WizardPage oldSelectedPage, WizardPage newSelectedPage, WizardPageSelectionFlags selectionFlags )
            : base( routedEvent )
        {
            this.OldSelectedPage = oldSelectedPage;
            this.NewSelectedPage = newSelectedPage;
            this.SelectionFlags = selectionFlags;
        }

        public WizardPage OldSelectedPage { get; }

        public WizardPage NewSelectedPage { get; set; }

        public WizardPageSelectionFlags SelectionFlags { get; }

        public bool Cancel { get; set; }
    }

    public delegate void WizardSelectedPageChangeEventHandler( object sender, WizardSelectedPageChangeEventArgs e );

    public static class WizardCommands
    {
        public static RoutedUICommand NextPage { get; } = new RoutedUICommand( "Next", "NextPage", typeof(WizardCommands) );

        public static RoutedUICommand PreviousPage { get; } = new RoutedUICommand( "Back", "PreviousPage", typeof(WizardCommands) );

        public static RoutedUICommand Finish { get; } = new RoutedUICommand( "Finish", "Finish", typeof(WizardCommands) );

        public static RoutedUICommand Cancel { get; } = new RoutedUICommand( "Cancel", "Cancel", typeof(WizardCommands) );
    }

    public class WizardPage : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register( nameof(Caption), typeof(string), typeof(WizardPage) );

        public static readonly DependencyProperty NextButtonEnabledProperty =
            DependencyProperty.Register( nameof(NextButtonEnabled), typeof(bool), typeof(WizardPage), new PropertyMetadata( true ) );

        public string Caption
        {
            get => (string) this.GetValue( CaptionProperty );
            set => this.SetValue( CaptionProperty, value );
        }

        public bool NextButtonEnabled
        {
            get => (bool) this.GetValue( NextButtonEnabledProperty );
            set => this.SetValue( NextButtonEnabledProperty, value );
        }
    }

    public class CommandButton : Button
    {
    }

    /// <summary>
    /// Shows its selected page; the wizard commands move to the next or previous page (in the order of the items),
    /// finish or cancel, each raising <see cref="SelectedPageChanging"/> (which may cancel or redirect) and
    /// <see cref="SelectedPageChanged"/>.
    /// </summary>
    [ContentProperty( nameof(Items) )]
    public class AeroWizard : ItemsControl
    {
        public static readonly RoutedEvent SelectedPageChangingEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedPageChanging), RoutingStrategy.Bubble, typeof(WizardSelectedPageChangeEventHandler), typeof(AeroWizard) );

        public static readonly RoutedEvent SelectedPageChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedPageChanged), RoutingStrategy.Bubble, typeof(WizardSelectedPageChangeEventHandler), typeof(AeroWizard) );

        private WizardPage selectedPage;

        public AeroWizard()
        {
            // These bindings have no CanExecute handler, so every wizard command always runs, and
            // NextButtonEnabled is stored but never read in this stub; in Actipro's wizard, a page
            // with NextButtonEnabled false disables the Next button.
            this.CommandBindings.Add( new CommandBinding( WizardCommands.NextPage, ( s, e ) => this.Move( +1, WizardPageSelectionFlags.Next ) ) );
            this.CommandBindings.Add( new CommandBinding( WizardCommands.PreviousPage, ( s, e ) => this.Move( -1, WizardPageSelectionFlags.Previous ) ) );
            this.CommandBindings.Add( new CommandBinding( WizardCommands.Finish, ( s, e ) => this.Select( null, WizardPageSelectionFlags.Finish ) ) );
            this.CommandBindings.Add( new CommandBinding( WizardCommands.Cancel, ( s, e ) => this.Select( null, WizardPageSelectionFlags.Cancel ) ) );
        }

        public event WizardSelectedPageChangeEventHandler SelectedPageChanging
        {
            add => this.AddHandler( SelectedPageChangingEvent, value );
            remove => this.RemoveHandler( SelectedPageChangingEvent, value );
        }

        public event WizardSelectedPageChangeEventHandler SelectedPageChanged
        {
            add => this.AddHandler( SelectedPageChangedEvent, value );
            remove => this.RemoveHandler( SelectedPageChangedEvent, value );
        }

        public WizardPage SelectedPage
        {
            get => this.selectedPage ?? (this.Items.Count > 0 ? (WizardPage) this.Items[0] : null);
            set => this.Select( value, WizardPageSelectionFlags.None );
        }

        private void Move( int step, WizardPageSelectionFlags flags )
        {
            var index = this.Items.IndexOf( this.SelectedPage ) + step;
            this.Select( index >= 0 && index < this.Items.Count ? (WizardPage) this.Items[index] : null, flags );
        }

        private void Select( WizardPage page, WizardPageSelectionFlags flags )
        {
            var old = this.SelectedPage;
            var changing = new WizardSelectedPageChangeEventArgs( SelectedPageChangingEvent, old, page, flags );
            this.RaiseEvent( changing );

            if ( changing.Cancel )
            {
                return;
            }

            if ( changing.NewSelectedPage == null )
            {
                Window.GetWindow( this )?.Close();
                return;
            }

            this.selectedPage = changing.NewSelectedPage;

            foreach ( WizardPage item in this.Items )
            {
                item.Visibility = item == this.selectedPage ? Visibility.Visible : Visibility.Collapsed;
            }

            this.RaiseEvent( new WizardSelectedPageChangeEventArgs( SelectedPageChangedEvent, old, this.selectedPage, flags ) );
        }
    }
}
