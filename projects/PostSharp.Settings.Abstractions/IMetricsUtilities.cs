namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// Usage metrics of the settings programs.
    /// </summary>
    public interface IMetricsUtilities
    {
        void IncrementExceptionsPerSessionCount();
    }
}
