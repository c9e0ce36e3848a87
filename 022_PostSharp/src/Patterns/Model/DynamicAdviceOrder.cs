/*
 * Order values for dynamic advices: ChangeTracking's -10 sits below the positive 10, 20 and 30.
 */
namespace PostSharp.Patterns.Model
{
    internal static class DynamicAdviceOrder
    {
        public const int Aggregatable = 10;
        public const int Disposable = 20;
        public const int Threading = 30;
        public const int ChangeTracking = -10;
    }
}
