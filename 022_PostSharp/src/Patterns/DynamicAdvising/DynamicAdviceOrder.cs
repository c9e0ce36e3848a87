namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Provides orders of well-known advices. They are should be used as the <see cref="IDynamicAdvice.Order"/> property
    /// or the <see cref="IDynamicAdviceProvider.GetAdvice"/> method.
    /// </summary>
    public static class DynamicAdviceOrder
    {
        /// <summary>
        /// The order of the aggregatable advice that must be executed first.
        /// </summary>
        public const int Aggregatable = 10;

        /// <summary>
        /// The order of the disposable advice.
        /// </summary>
        public const int Disposable = 20;

        public const int Threading = 30;

        public const int Recordable = -10;



    }
}
