namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// The result of the restructuring of the <c>MoveNext</c> method of an iterator (declared in no part; 100's
    /// <see cref="IteratorMoveNextBodyRestructurer"/> implements it with the members of the move-next result).
    /// </summary>
    internal interface IIteratorMoveNextBodyRestructureResult : IMoveNextBodyRestructureResult
    {
    }
}
