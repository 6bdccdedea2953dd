namespace BelraNor
{
    /// <summary>
    /// How the matcher uses a link (import ID) a school user already has to a host record.
    /// </summary>
    public enum RecordMatcherLinkBehavior
    {
        None,
        MatchOnlyLinks = None,
        TreatLinkAsAHint,
        TrustLinkCompletely
    }
}
