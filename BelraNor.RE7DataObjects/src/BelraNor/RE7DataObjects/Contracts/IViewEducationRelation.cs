namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// IViewEducationRelation.
    /// </summary>
    public interface IViewEducationRelation
    {
        #region Properties

        /// <summary>
        /// ID of this education relation. It is separate from the person's own ID on IViewRecord.
        /// The date fields below are strings, so no date format or ordering between entry,
        /// graduation and leaving is enforced here.
        /// </summary>
        int ID { get; set; }

        /// <summary>
        /// School.
        /// </summary>
        string School { get; set; }

        /// <summary>
        /// ClassOf.
        /// </summary>
        string ClassOf { get; set; }

        /// <summary>
        /// DateEntered.
        /// </summary>
        string DateEntered { get; set; }

        /// <summary>
        /// DateGraduated.
        /// </summary>
        string DateGraduated { get; set; }

        /// <summary>
        /// DateLeft.
        /// </summary>
        string DateLeft { get; set; }

        /// <summary>
        /// Status.
        /// </summary>
        string Status { get; set; }

        /// <summary>
        /// Degree.
        /// </summary>
        string Degree { get; set; }

        /// <summary>
        /// Major.
        /// </summary>
        string Major { get; set; }

        /// <summary>
        /// Minor.
        /// </summary>
        string Minor { get; set; }

        #endregion
    }
}
