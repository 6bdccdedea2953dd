namespace BelraNor.Settings
{
    /// <summary>
    /// Which spouse of a married couple is the constituent.
    /// </summary>
    public enum ConstituentGenderMode
    {
        Male,
        Female
    }
}
