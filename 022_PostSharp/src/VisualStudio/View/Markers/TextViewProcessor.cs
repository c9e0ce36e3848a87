/*
 * Passes each new editor text view, with its file path and marker layer, on to a listener that is
 * obtained asynchronously through a reference property.
 */
namespace PostSharp.VisualStudio.View.Markers
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Threading.Tasks;
  using Microsoft.VisualStudio.Text.Editor;
  using PostSharp.Aspects;
  using PostSharp.Aspects.Internals;
  using PostSharp.Patterns.Diagnostics;
  using PostSharp.Patterns.Model;
  using PostSharp.Patterns.Threading;
  using PostSharp.Reflection;
  using PostSharp.Settings;
  using PostSharp.VisualStudio.Services.Locator;

  /// <summary>
  /// Forwards the creation of editor text views to the <see cref="ITextViewEventsListener"/>.
  /// </summary>
  [Actor]
  internal sealed class TextViewProcessor
  {
    [Reference] private AsyncRef<ITextViewEventsListener> TextViewEvents { get; set; }

    public async Task OnTextViewCreatedAsync( string filePath, TextMarkerLayer layer )
    {
      // The listener is fetched on every call with the application-closing cancellation token, so
      // this wait can be cancelled when that token is signalled.
      ITextViewEventsListener textViewEvents = await this.TextViewEvents.GetValueAsync( ApplicationClosingCancellation.Token );
      textViewEvents.OnTextViewCreated( filePath, layer );
    }
  }
}
