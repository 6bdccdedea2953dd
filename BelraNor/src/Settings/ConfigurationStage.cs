namespace BelraNor.Settings
{
    /// <summary>
    /// How far setup has come; stored in ConnectionSettings. A new install starts at
    /// ConnectionSettings, which leads to the splash page.
    /// </summary>
    public enum ConfigurationStage
    {
        NotConfigured = -1,
        ConnectionSettings,
        InitialReview,
        ParentSettings,
        StudentSettings,
        EmployeeSettings,
        AddressSettings,
        DataScrubbing,
        DefaultSettings,
        Matching,
        SentBackToSettings,
        SetupComplete
    }
}
