namespace BelraNor.Settings
{
    /// <summary>
    /// Which date ends a constituent code.
    /// </summary>
    public enum DateMethod
    {
        LastDayOfFiscalYear,
        LastDayOfAcademicYear
    }
}
