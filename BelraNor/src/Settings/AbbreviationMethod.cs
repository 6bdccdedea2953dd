namespace BelraNor.Settings
{
    /// <summary>
    /// Whether data scrubbing writes the abbreviation or the long form of an entry.
    /// </summary>
    public enum AbbreviationMethod
    {
        Abbreviation,
        LongForm
    }
}
