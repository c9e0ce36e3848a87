namespace PostSharp.Patterns.Model
{
    // Defines what aspect is higher in the decorator chain.
    static class DynamicAdviceOrder
    {
        public const int Aggregatable = 10;

        public const int Disposable = 20;

        public const int Threading = 30;

        public const int ChangeTracking = -10;
    }
}
