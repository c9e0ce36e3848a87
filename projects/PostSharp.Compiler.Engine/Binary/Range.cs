namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A closed range of values, from <see cref="First"/> to <see cref="Last"/> included (e.g. the tokens of a
    /// declaration's children).
    /// </summary>
    internal readonly struct Range<T>
    {
        public Range( T first, T last )
        {
            this.First = first;
            this.Last = last;
        }

        public T First { get; }

        public T Last { get; }

        public override string ToString() => $"[{this.First}, {this.Last}]";
    }
}
