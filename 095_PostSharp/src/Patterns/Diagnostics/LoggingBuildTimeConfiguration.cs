using PostSharp.Serialization;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// Represents the complete logging configuration injected to logging at build time.
  /// </summary>
  public class LoggingBuildTimeConfiguration 
  {
    [ExplicitCrossPackageInternal]
    internal void Merge(LoggingBuildTimeConfiguration overridingConfiguration)
    {
      // Overridding behavior: take all from overridingConfiguration except what is not present in overridingConfiguration

      // special case: overriding configuration overrides only some profiles
      foreach (var overridingProfile in overridingConfiguration.Profiles)
      {
        if (!this.Profiles.Contains(overridingProfile.Name))
        {
          this.Profiles.Add(LoggingProfile.CreateDefault(overridingProfile.Name));
        }

        this.Profiles[overridingProfile.Name].Merge(overridingProfile);
      }
    }

    /// <summary>
    /// Gets the collection of logging profiles.
    /// </summary>
    public LoggingProfileCollection Profiles { get; } = new LoggingProfileCollection();
  }
}
