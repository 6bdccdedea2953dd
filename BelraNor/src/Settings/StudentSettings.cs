using System.Xml.Serialization;

namespace BelraNor.Settings
{
    /// <summary>
    /// Configures how Student roles are to be handled during a synchronization.
    /// </summary>
    public sealed class StudentSettings : RE7Streamable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public StudentSettings()
        {
            // New instances default to Constituent mode, with timing set to
            // PromotionToTwelfthGrade.
            ConstituentMode = ConstituentMode.Constituent;
            ConstituentTimingMode = ConstituentTimingMode.PromotionToTwelfthGrade;
            // A spouse gets the same default mode as the student.
            SpouseConstituentMode = ConstituentMode.Constituent;

            // Folks put their own dates in these, but we calculate the last
            // day of the fiscal year for them to get a default value.
            StudentLeaves_EndConstituentCodeMethod = DateMethod.LastDayOfFiscalYear;
            // Both end-date methods default to the last day of the fiscal year. Users may still
            // override them with their own dates.
            StudentGraduates_EndConstituentCodeMethod = DateMethod.LastDayOfFiscalYear;
        }

        /// <summary>
        /// The conditions that need to be met to add a student constituent code.
        /// </summary>
        public ConstituentMode ConstituentMode { get; set; }

        /// <summary>
        /// When to begin adding the student constituent code.
        /// </summary>
        public ConstituentTimingMode ConstituentTimingMode { get; set; }

        /// <summary>
        /// Whether or not to send the spouse of every qualifying student spouse to RazersEdge
        /// </summary>
        public ConstituentMode SpouseConstituentMode { get; set; }

        /// <summary>
        /// The constituent code to use for students who are registered before the start of the school year.
        /// </summary>
        public string BeforeSchoolStartsConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for students who are enrolled.
        /// </summary>
        public string EnrolledConstituentCode { get; set; }

        /// <summary>
        /// The date method to use for ending student constituent code.
        /// </summary>
        public DateMethod StudentLeaves_EndConstituentCodeMethod { get; set; }

        /// <summary>
        /// The date method to use for ending student constituent code.
        /// </summary>
        public DateMethod StudentGraduates_EndConstituentCodeMethod { get; set; }

        /// <summary>
        /// The constituent code to use for students who have graduated.
        /// </summary>
        public string GraduateConstituentCode { get; set; }

        /// <summary>
        /// The constituent code to use for students who are no longer enrolled.
        /// </summary>
        public string LeavesConstituentCode { get; set; }
    }
}
