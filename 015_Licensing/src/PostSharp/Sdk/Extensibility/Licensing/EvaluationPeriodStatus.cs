/*
 * Defines three named integer states for an evaluation period status.
 */
namespace PostSharp.Sdk.Extensibility.Licensing
{
    internal enum EvaluationPeriodStatus
    {
        /// <summary>
        /// Zero value, so an unassigned status defaults to Forbidden.
        /// </summary>
        Forbidden = 0,
        New = 1,
        Continue = 2,
    }
}
