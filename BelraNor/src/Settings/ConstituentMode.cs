namespace BelraNor.Settings
{
    /// <summary>
    /// Whether students (or their spouses) become constituents.
    /// </summary>
    public enum ConstituentMode
    {
        NonConstituent,
        Constituent
    }
}
