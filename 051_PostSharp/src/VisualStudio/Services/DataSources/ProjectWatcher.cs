/*
 * Watches one project's symbol file and loads it into the solution model when it has changed. The
 * symbol file path is the project's output path with the ".pssym" extension. UpdateSymbolPath,
 * which must run on the GUI thread, recomputes that path and then creates, retargets or disposes a
 * FileSystemWatcher. The watcher only raises Dirty on a change, delete or rename, and never
 * reloads anything itself. Callers run PrepareLoad and then Load. Load parses the file through
 * XmlSymbolFileParser only when its last write time is newer than the last one loaded, and unloads
 * the previous ProjectInfo first. Dispose unloads the model and releases the watcher.
 */
using System;
using System.IO;
using EnvDTE;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Services.DataSources
{
  internal class ProjectWatcher : IDisposable
  {
    public Project Project { get; private set; }
    /// <summary>
    /// Starts at MinValue, so the first Load after a path is found always parses the file.
    /// </summary>
    private DateTime symbolFileTimestamp = DateTime.MinValue;
    private const string symbolFileExtension = ".pssym";

    private FileSystemWatcher fileWatcher;
    private readonly SolutionInfo solutionInfo;
    private readonly string projectName;
    private string symbolFilePath;

    public ProjectWatcher(string assemblyName, Project project, SolutionInfo solutionInfo)
    {
      if (project == null)
        throw new ArgumentNullException("project");
      if (string.IsNullOrEmpty(assemblyName))
        throw new ArgumentNullException("assemblyName");
      if (solutionInfo == null)
        throw new ArgumentNullException("solutionInfo");

      this.Project = project;
      // The name is copied at construction and passed to the parser on every load, even if the
      // project is renamed later.
      this.projectName = project.Name;
      this.solutionInfo = solutionInfo;
      this.AssemblyName = assemblyName;
    }

    public string AssemblyName { get; private set; }

    public event EventHandler Dirty;

    [ExceptionHandler]
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
      if (this.Dirty != null)
        this.Dirty(this, EventArgs.Empty);
    }

    [RequireGuiThread]
    public void UpdateSymbolPath()
    {
      string outputPath = this.Project.GetProjectOutputName();

      if (outputPath == null)
      {
        // The old path is cleared, so Load returns false, but an existing watcher is kept.
        this.symbolFilePath = null; // We don't have the target name yet.
      }
      else
      {
        string newSymbolFilePath = Path.ChangeExtension(outputPath, symbolFileExtension);
        // An unchanged path keeps both the watcher and the timestamp, so the next Load reloads
        // only if the file has really been written again.
        if (this.symbolFilePath == newSymbolFilePath)
        {
          return;
        }

        this.symbolFilePath = Path.GetFullPath(newSymbolFilePath);
        // Resetting the timestamp makes the next Load parse the file at the new path.
        this.symbolFileTimestamp = DateTime.MinValue;
        // When the file does not exist yet, the path is cleared and the watcher disposed. A later
        // UpdateSymbolPath call, once the file exists, creates a new watcher.
        if (!File.Exists(newSymbolFilePath))
        {
          this.symbolFilePath = null;
          if (this.fileWatcher != null)
          {
            this.fileWatcher.Dispose();
            this.fileWatcher = null;
          }
        }
        else
        {
          // Update the watcher.
          if (this.fileWatcher != null)
          {
            // Retargets the existing watcher instead of replacing it, so its event subscriptions
            // stay in place.
            this.fileWatcher.Path = Path.GetDirectoryName(this.symbolFilePath);
            this.fileWatcher.Filter = Path.GetFileName(this.symbolFilePath);
          }
          else
          {
            // A new watcher is necessary.
            this.fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(this.symbolFilePath),
                                                     Path.GetFileName(this.symbolFilePath))
                                 {
                                   IncludeSubdirectories = false,
                                   EnableRaisingEvents = true
                                 };

            // Change, delete and rename all lead to the same Dirty event. Subscribers decide
            // whether to call PrepareLoad and Load.
            this.fileWatcher.Changed += OnFileChanged;
            this.fileWatcher.Deleted += OnFileChanged;
            this.fileWatcher.Renamed += OnFileChanged;
          }
        }
      }
    }

    private void LoadImpl()
    {
      if (this.projectInfo != null)
      {
        // The previous model is unloaded before the file is parsed, so the solution never holds
        // two ProjectInfo objects for this project.
        projectInfo.Unload();
      }

      this.projectInfo = XmlSymbolFileParser.Parse(this.solutionInfo, this.projectName, this.AssemblyName, symbolFilePath);
    }

    private ProjectInfo projectInfo;

    public void PrepareLoad()
    {
      this.UpdateSymbolPath();
    }

    public bool Load()
    {
      if (string.IsNullOrEmpty(this.symbolFilePath)) return false;

      FileInfo symbolFileInfo = new FileInfo(this.symbolFilePath);

      // Example: if the file was loaded with a write time of 10:00 and is now stamped 10:05, it is
      // reloaded and the timestamp becomes 10:05. If it is still 10:00, Load returns false and
      // does nothing.
      if (this.symbolFileTimestamp < symbolFileInfo.LastWriteTime)
      {
        this.symbolFileTimestamp = symbolFileInfo.LastWriteTime;
        this.LoadImpl();
        return true;
      }
      else
      {
        return false;
      }
    }

    public void Dispose()
    {
      if (this.fileWatcher == null) return; // Dispose() is called multiple times when the solution is closed.

      if (this.projectInfo != null)
      {
        this.projectInfo.Unload();
        this.projectInfo = null;
      }

      // The watcher and the project reference are both cleared, so a later Dispose call returns at
      // the first check.
      this.fileWatcher.Dispose();
      this.fileWatcher = null;
      this.Project = null;
    }
  }
}
