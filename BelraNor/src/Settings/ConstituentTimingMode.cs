namespace BelraNor.Settings
{
    /// <summary>
    /// When a non-constituent student becomes a constituent.
    /// </summary>
    public enum ConstituentTimingMode
    {
        PromotionToTwelfthGrade,
        GraduationOrLeaving
    }
}
