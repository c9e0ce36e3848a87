using System;

namespace PostSharp.VisualStudio.Services.DataSources
{
    // The refresh that the quiet-period timer starts: SolutionWatcher.4 (034) holds it.
    internal sealed partial class SolutionWatcher
    {
        partial void WireRefresh() => this.quietPeriodTimer.Tick += this.OnQuietPeriodElapsed;

        private async void OnQuietPeriodElapsed( object sender, EventArgs e )
        {
            await this.RefreshAndProfileAsync();
        }
    }
}
