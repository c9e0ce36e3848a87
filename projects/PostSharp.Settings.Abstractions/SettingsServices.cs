namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// Holds the settings services of the running program: the program sets <see cref="Instance"/> once at start
    /// (the UI program's module initializer sets the weaver's implementation), the shared code reads it.
    /// </summary>
    public static class SettingsServices
    {
        public static ISettingsServices Instance { get; set; }
    }
}
