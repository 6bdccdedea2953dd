/*
 * Names the outcome of comparing one field between two records.
 */
namespace BelraNor
{
    public enum FieldDifferenceType
    {
        AllSame = 0,
        ThisDifferent = 1,
        OtherDifferent = 2,
    }
}
