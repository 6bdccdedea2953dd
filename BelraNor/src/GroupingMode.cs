/*
 * Categories by which ReviewChangesViewModel groups new records into its three addition lists.
 */
namespace BelraNor
{
    public enum GroupingMode
    {
        Student,
        Family,
        FacultyStaffAlumni
    }
}
