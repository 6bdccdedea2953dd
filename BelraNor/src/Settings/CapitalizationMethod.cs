namespace BelraNor.Settings
{
    /// <summary>
    /// How data scrubbing capitalizes names and addresses.
    /// </summary>
    public enum CapitalizationMethod
    {
        ProperCapitalization,
        CapitalizeEverything
    }
}
