/*
 * Disposable model view for the Assist window that always reports itself as visible. Dispose
 * closes any registry key it holds and clears the field, so a second call does nothing.
 */
using System.Windows;
using PostSharp.Patterns.Model;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Environment = System.Environment;

namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  [NotifyPropertyChanged]
  internal class AssistModelView : IDisposable
  {
    private RegistryKey registryKey;
    private readonly List<AssistItemModelView> items = new List<AssistItemModelView>();

    public void Dispose()
    {
      if ( this.registryKey != null )
      {
        this.registryKey.Close();
        this.registryKey = null;
      }
    }

    public Visibility Visibility => Visibility.Visible;
  }  
}
