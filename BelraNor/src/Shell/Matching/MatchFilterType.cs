namespace BelraNor.Shell.Matching
{
    /// <summary>
    /// Which matches the matching page lists.
    /// </summary>
    public enum MatchFilterType
    {
        All,
        UnconfirmedMatches,
        UnconfirmedSupportingMatches,
        ConfirmedMatches,
        ConfirmedMatchesWithDependencies
    }
}
