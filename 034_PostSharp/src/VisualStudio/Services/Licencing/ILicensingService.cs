/*
 * Licensing state with an evaluation flag, a Refresh call and property change notification.
 */
using System.ComponentModel;
using PostSharp.VisualStudio.Model.Licensing;
using PostSharp.VisualStudio.Services.Locator;
namespace PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Model;

public interface ILicensingService : IAsyncInitializedService, INotifyPropertyChanged
{
    bool IsEvaluation { get; }

    void Refresh();
}
