/*
 * Base options contract: editability, an editable instance, a payload-free Changed event, and
 * Save.
 */
using System;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Configuration;

public interface IOptions : IAsyncInitializedService
{
    bool IsEditable { get; }

    IOptions GetEditable();

    event EventHandler? Changed;

    void Save();
}
