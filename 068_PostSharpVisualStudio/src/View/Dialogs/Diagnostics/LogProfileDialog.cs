/*
 * Runs a WPF dialog that edits a clone of a log profile model and copies the edits back only when
 * OK is pressed and the clone reports no validation error. The window binds to itself and exposes
 * the clone as Model, the fixed list of log levels and two flags.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    /// <summary>
    /// Interaction logic for LogProfileDialog.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class LogProfileDialog : DialogWindow
    {
        public LogProfileDialog(LogProfileModel model)
        {
            // The window is its own data context, so bindings resolve Model, LogLevelTypeValues
            // and the flags.
            this.DataContext = this;
            this.originalModel = model;
            // Edits go to the clone, so closing without OK leaves the caller's model unchanged.
            this.editedModel = model.Clone();
            InitializeComponent();
        }

        [Reference]
        private readonly LogProfileModel originalModel;
        
        public LogProfileModel Model => this.editedModel;

      

        [Reference]
        private LogProfileModel editedModel;

        public bool IsExistingProfile
        {
            get
            {
                if (this.editedModel != null)
                {
                    // A profile named "Default" or "Exceptions" counts as existing even when not
                    // persisted.
                    return this.editedModel.IsPersisted || this.editedModel.ProfileName == "Default" || this.editedModel.ProfileName == "Exceptions";
                }
                else
                {
                    return false;
                }
            }
        }


        private static readonly LogLevel[] logLevels = new[]
        {
            LogLevel.Debug,
            LogLevel.Info,
            LogLevel.Warning,
            LogLevel.Error
        };

        [IgnoreAutoChangeNotification]
        public IEnumerable<LogLevel> LogLevelTypeValues => logLevels;

        public bool IsExceptionLevelEnabled
        {
            // The exception level applies to every scope except OnEntryOnly.
            get { return this.Model.LoggingScope != LogOptionsType.OnEntryOnly; }
        }

        private void Ok_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-empty Error keeps the dialog open and leaves the original model unchanged.
                if (string.IsNullOrEmpty(this.editedModel.Error))
                {
                    this.originalModel.UpdateFrom(this.editedModel);
                    // The original is flagged dirty only after the edited values are copied into
                    // it.
                    this.originalModel.IsDirty = true;
                    this.DialogResult = true;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
