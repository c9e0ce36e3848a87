/*
 * Execution orders for projects: Default equals Sequential (0), and Phased is 1.
 */
namespace PostSharp.Hosting
{
    public enum ProjectExecutionOrder
    {
        Default = Sequential,

        Sequential = 0,

        Phased = 1
    }
}
