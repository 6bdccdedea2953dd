namespace BelraNor.Shell.Matching
{
    /// <summary>
    /// Whether matching skips items whose matches are all confirmed.
    /// </summary>
    public enum MatchingSkipMode
    {
        SkipIfAllConfirmed,
        /// <summary>
        /// Items are processed even when every match is confirmed.
        /// </summary>
        DoNotSkip
    }
}
