/*
 * Runs caller code against an MSBuild evaluation project paired with a Visual Studio project and a
 * key/value configuration, to read, write or fetch one evaluated property.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.Build.Evaluation;
using Debug = System.Diagnostics.Debug;

namespace PostSharp.VisualStudio.Services.DataSources {
  public interface IProjectAccessor {
    /// <summary>
    /// EnvDTE and Microsoft.Build.Evaluation are both imported and each defines Project, so both
    /// types are written fully qualified to avoid an ambiguous reference.
    /// </summary>
    ValueTask<T> ExecuteReadAsync<T>(EnvDTE.Project project, ImmutableDictionary<string, string> configuration,
        System.Func<Microsoft.Build.Evaluation.Project, T> readFunction);
    ValueTask ExecuteWriteAsync(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, System.Action<Microsoft.Build.Evaluation.Project> writeAction);
    ValueTask<string> GetEvaluatedPropertyValueAsync(EnvDTE.Project project, ImmutableDictionary<string, string> configuration, string propertyName);
  }
}
