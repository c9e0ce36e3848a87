/*
 * Writes trace messages to a log file in the temporary directory that each instance creates under
 * a unique name. Every message is written as a line of severity, managed thread id and text, then
 * flushed, and a timer also flushes the writer once a second.
 */
#pragma warning disable 436
using System;
using System.IO;
using System.Threading;
using PostSharp.Patterns.Model; 
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

#pragma warning restore 436

namespace PostSharp.VisualStudio.Package
{
  
[Synchronized]
internal class FileTraceListener : TraceSink
{
    [Reference] private readonly StreamWriter writer;

    [Reference] private readonly Timer timer;

    private void OnTimer(object state)
    {
      writer.Flush();
    }

    public override void TraceError(string format, params object[] args)
    {
      Write("Error", format, args);
    }

    public override void TraceInformation(string format, params object[] args)
    {
      Write("Info", format, args);
    }

    public override void TraceInformation(string message)
    {
      Write("Info", message);
    }

    public override void TraceWarning(string format, params object[] args)
    {
      Write("Warning", format, args);
    }

    private void Write(string severity, string format, params object[] args)
    {
      writer.Write(severity);
      writer.Write(", ");
      writer.Write(Thread.CurrentThread.ManagedThreadId);
      writer.Write(" - ");
      // With no arguments the text is written literally, so a plain message containing braces,
      // such as "a {0}", is not parsed as a format string.
      if ( args != null && args.Length > 0 )
      {
        writer.Write(format, args);
      }
      else
      {
        writer.Write(format);
      }

      writer.Write(Environment.NewLine);
      writer.Flush();
    }

    public FileTraceListener()
    {
      // The GUID in the name gives each instance its own file, so two listeners never write to the
      // same file.
      writer = File.CreateText(Path.Combine(Path.GetTempPath(), $"PostSharp.VisualStudio-{Guid.NewGuid()}.log"));
      timer = new Timer(OnTimer);
      // The first flush comes one second after construction, and the flushes repeat every second
      // after that.
      timer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
  }
}
