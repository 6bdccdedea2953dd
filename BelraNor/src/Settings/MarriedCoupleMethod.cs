namespace BelraNor.Settings
{
    /// <summary>
    /// How a married couple of parents or grandparents is made constituent.
    /// </summary>
    public enum MarriedCoupleMethod
    {
        OnlyOneParentIsAConstituent
    }
}
