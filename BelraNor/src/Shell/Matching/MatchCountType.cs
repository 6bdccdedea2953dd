namespace BelraNor.Shell.Matching
{
    /// <summary>
    /// How many host records a school user matched.
    /// </summary>
    public enum MatchCountType
    {
        SingleMatch,
        MultipleMatch,
        NoMatch
    }
}
