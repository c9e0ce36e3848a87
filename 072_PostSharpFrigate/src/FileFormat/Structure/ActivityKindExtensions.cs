namespace PostSharp.Frigate.FileFormat.Structure
{
    public static class ActivityKindExtensions
    {
        /// <summary>
        /// Returns <c>true</c> is the <see cref="ActivityModel"/> is in reality a <see cref="RecordKind.AsyncMethodActivity"/> listing segments in the <see cref="ActivityModel.FirstChild"/> property.
        /// </summary>
        public static bool IsAsyncContext( this ActivityKind kind )
        {
            return kind == ActivityKind.AsyncMethod || kind == ActivityKind.AsyncCustomActivity;
        }

        public static bool IsAsyncContextSegment( this ActivityKind kind )
        {
            return kind == ActivityKind.AsyncMethodSegment || kind == ActivityKind.AsyncCustomActivitySegment;
        }
    }
}
