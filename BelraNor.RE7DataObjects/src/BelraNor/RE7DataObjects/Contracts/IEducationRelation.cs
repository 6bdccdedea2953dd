/*
 * Education entry that ties a constituent to a school, with status, degree and class year; every
 * date is typed as a string rather than DateTime.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IEducationRelation : IImportable
    {
        string Id { get; }
        int ConstitID { get; set; }
        bool PrimaryAlumniInfo { get; set; }
        string School { get; set; }
        string Status { get; set; }
        string Degree { get; set; }
        string ClassOf { get; set; }
        string DateEntered { get; set; }
        string DateGraduated { get; set; }
        string DateLeft { get; set; }
        /// <summary>
        /// Read-only here, unlike ConstitID, so callers cannot assign it.
        /// </summary>
        int IntegrationID { get; }
        int Sequence { get; set; }
        bool IsStudentInformationRecord { get; set; }
        string Major { get; set; }
        string Minor { get; set; }

        void CopyFrom(IEducationRelation relation);
    }
}
