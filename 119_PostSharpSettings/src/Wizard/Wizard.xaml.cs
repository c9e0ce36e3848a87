using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Services.IssueReport;
using PostSharp.Settings.Wizard.Actions;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Wizard
{
	/// <summary>
	/// Interaction logic for Wizard.xaml.
	/// </summary>
	[ThreadAffine]
	public partial class Wizard : IWizardController
	{
		[Reference]
		private WizardSequence sequence;
		[Reference]
		private readonly Stack<WizardBookmark> history = new Stack<WizardBookmark>();
		private bool bookmarkingDisabled;

		// So that we can Aggregate we are declaring a field.
		[Child]
		private AdvisableCollection<LabelViewModel> labels { get; set; } = new AdvisableCollection<LabelViewModel>();

		public Wizard()
		{
			this.InitializeComponent();
			this.labelsPresenter.ItemsSource = this.labels;
			this.panel.SizeChanged += this.OnPanelSizeChanged;
			this.sequence = new WizardSequence(this);
		}

		/// <summary>
		/// Gets a value indicating whether the wizard has finished successfully.
		/// </summary>
		public bool DialogResult { get; private set; }

		/// <summary>
		/// Asynchronously initializes the wizard control with a logo and a sequence of child processes.
		/// </summary>
		/// <param name="logo">The image source to display as the wizard logo.</param>
		/// <param name="processes">The ordered collection of wizard processes that define the wizard's flow.</param>
		/// <returns>A task that represents the asynchronous initialization operation.</returns>
		public async Task InitializeAsync(ImageSource logo, IEnumerable<IWizardProcess> processes)
		{
			this.logo.Source = logo;
			this.sequence = new WizardSequence(this);
			await sequence.AppendProcessesAsync(processes);

			// We do not use bindings in this case because we have a sequence of different controls.
			this.sequence.PropertyChanged += this.OnPropertyChanged;

			this.bookmarkingDisabled = true;
			await this.sequence.OnActivatedAsync();
			this.bookmarkingDisabled = false;

			await this.sequence.AssignBookmarkAsync(new WizardBookmark());
			OnPropertyChanged(null, null);

			await PopulateLabelsAsync();
		}

		private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (!this.bookmarkingDisabled)
			{
				if (this.history.Count == 0 || !this.sequence.CurrentBookmark.Equals(this.history.Peek()))
				{
					this.history.Push(this.sequence.CurrentBookmark);
				}
			}

			if (this.sequence.IsFinal)
			{
				this.nextButton.Visibility = Visibility.Collapsed;
				this.completeButton.Visibility = Visibility.Visible;
				this.completeButton.IsEnabled = this.sequence.NextButtonEnabled;
			}
			else
			{
				this.nextButton.Visibility = Visibility.Visible;
				this.completeButton.Visibility = Visibility.Collapsed;
				this.nextButton.IsEnabled = this.sequence.NextButtonEnabled;
			}

			this.backButton.IsEnabled = this.sequence.BackButtonEnabled && this.history.Count > 1;
			this.cancelButton.IsEnabled = this.sequence.CancelButtonEnabled;

			// Remove previous WizardPart and display new one.
			FrameworkElement part = this.sequence.Content;
			this.panel.Children.Clear();
			this.panel.Children.Add(part);
			this.SetContentSize();

			this.caption.Content = this.sequence.Caption;
			this.sequence.Content.HorizontalAlignment = HorizontalAlignment.Stretch;
			this.sequence.Content.VerticalAlignment = VerticalAlignment.Stretch;

			this.SetActiveLabel();

			// Give focus to the content
			// We used to give the focus to the content in two situations:
			//  - the wizard is being displayed (in OnControllerOpened)
			//  - the user pressed Next or Back (in this place in the code).
			// However, WPF needs a generous time after the control is initialized before we can move focus from within. This means that this is now implemented as a hack through Dispatcher.BeginInvoke. :-(
			this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => this.FocusContent()));
		}

		private void FocusContent()
		{
			// Move focus to the first control inside the screen.
			var request = new TraversalRequest(FocusNavigationDirection.Next);
			this.panel.MoveFocus(request);
		}

		private void OnPanelSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
		{
			this.SetContentSize();
		}

		private void SetContentSize()
		{
			this.sequence.Content.Width = this.panel.ActualWidth;
			this.sequence.Content.Height = this.panel.ActualHeight;
		}


		private async void OnNextButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				await this.sequence.OnNextAsync();
			}
			catch (Exception ex)
			{
				if (await this.HandleExceptionAsync(ex))
				{
					return;
				}

				throw;
			}
		}

		private async Task<bool> HandleExceptionAsync(Exception e)
		{
			if (SettingsServices.Instance.ExceptionPackager.ShouldReportException(e))
			{
				return false;
			}
			else
			{
				await this.sequence.BranchAsync(
						new ErrorPage(this.sequence, e)
					);
				return true;
			}
		}

		[Dispatched]
		Task IWizardController.BranchAsync(params IWizardPart[] partObject)
		{
			throw new InvalidOperationException();
		}

		[Dispatched]
		public Task GoToNextPageAsync() => this.CloseAsync(true);

		[Dispatched]
		public Task EndSequenceAsync() => this.GoToNextPageAsync();

		[Dispatched]
		public Task CloseAsync(bool success)
		{
			this.DialogResult = success;

			Window.GetWindow(this).Close();

			return Task.CompletedTask;
		}


		[Dispatched]
		async Task IWizardController.OnLabelsChangedAsync()
		{
			await PopulateLabelsAsync();
		}


		private async void OnCancelButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				await this.sequence.OnCancelAsync();
			}
			catch (Exception ex)
			{
				if (await this.HandleExceptionAsync(ex))
				{
					return;
				}

				throw;
			}
		}

		private async void OnCompleteButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				await this.sequence.OnNextAsync();
			}
			catch (Exception ex)
			{
				if (await this.HandleExceptionAsync(ex))
				{
					return;
				}

				throw;
			}
		}

		private async void OnBackButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.history.Count > 1)
				{
					this.bookmarkingDisabled = true;
					this.history.Pop();
					await this.sequence.GoToBookmarkAsync(this.history.Peek());
					this.bookmarkingDisabled = false;
				}
			}
			catch (Exception ex)
			{
				if (await this.HandleExceptionAsync(ex))
				{
					return;
				}

				throw;
			}
		}

		private async Task PopulateLabelsAsync()
		{
			var labels = new List<IWizardLabel>();
			await this.sequence.PopulateLabelsAsync(labels);

			this.labels.Clear();
			foreach (var label in labels)
			{
				var labelViewModel = new LabelViewModel(label);
				this.labels.Add(labelViewModel);
			}

			this.SetActiveLabel();
		}

		private void SetActiveLabel()
		{
			bool isAfterFinal = false;

			LabelViewModel lastVisibleViewModel = null;
			foreach (var labelViewModel in this.labels)
			{
				int order = labelViewModel.Label.Bookmark.CompareTo(this.sequence.CurrentBookmark);
				labelViewModel.IsReacheable = order < 0 && sequence.BackButtonEnabled;
				labelViewModel.IsAfterFinal = isAfterFinal;

				if (labelViewModel.IsVisible)
				{
                    lastVisibleViewModel = labelViewModel;
				}

                labelViewModel.IsActive = false;
                if (order == 0)
				{
					if (labelViewModel.IsVisible)
					{
						labelViewModel.IsActive = true;
					}
					else
					{
						if (lastVisibleViewModel != null)
						{
							lastVisibleViewModel.IsActive = true;
						}
					}

					if (this.sequence.IsFinal)
					{
						isAfterFinal = true;
					}
				}
			}
		}

		private async void OnLabelClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				var viewModel = (LabelViewModel)((Hyperlink)e.OriginalSource).DataContext;
				if (viewModel.IsEnabled && viewModel.Label.Bookmark != sequence.CurrentBookmark)
				{
					await this.sequence.GoToBookmarkAsync(viewModel.Label.Bookmark);
				}
			}
			catch (Exception ex)
			{
				if (await this.HandleExceptionAsync(ex))
				{
					return;
				}

				throw;
			}
		}

		/// <inheritdoc />
		IDispatcher IDispatcherObject.Dispatcher => SettingsUIHooks.GetWpfDispatcher();
	}
}
