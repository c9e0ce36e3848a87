/// <summary>
/// Computes logical implication: the result is false only when the premise is true and the
/// conclusion is false.
/// </summary>
internal static class LogicalImplication
{
    public static bool Implies( bool premise, bool conclusion )
    {
        if ( !premise )
        {
            return true;
        }

        return conclusion;
    }
}
