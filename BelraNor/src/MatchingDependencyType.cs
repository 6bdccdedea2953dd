namespace BelraNor
{
    /// <summary>
    /// Why a match depends on another record's match.
    /// </summary>
    public enum MatchingDependencyType
    {
        Spouse,
        ShouldBeConstituent,
        MayBeConstituent
    }
}
