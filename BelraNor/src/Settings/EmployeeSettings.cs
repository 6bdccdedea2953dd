using System.Xml.Serialization;

namespace BelraNor.Settings
{
    /// <summary>
    /// Configures how Employee roles are to be handled during a synchronization
    /// </summary>
    public sealed class EmployeeSettings : RE7Streamable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public EmployeeSettings()
        {
            // Folks put their own dates in these, but we calculate the last
            // day of the fiscal year for them to get a default value.
            UpdateConstituentCodeTimingMode = DateMethod.LastDayOfFiscalYear;
        }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("ActivityLeader")]
        public bool ActivityLeaderDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string ActivityLeaderCode { get; set; }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("Advisor")]
        public bool AdvisorDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string AdvisorCode { get; set; }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("Coach")]
        public bool CoachDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string CoachCode { get; set; }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("DormSupervisor")]
        public bool DormSupervisorDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string DormSupervisorCode { get; set; }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("NonTeachingStaff")]
        public bool NonTeachingStaffDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string NonTeachingStaffCode { get; set; }

        /// <summary>
        /// Deprecated, custom control removed
        /// </summary>
        [System.Xml.Serialization.XmlElement("Teacher")]
        public bool TeacherDeprecated { get; set; }

        /// <summary>
        /// The constituent code to use during a synchronization
        /// </summary>
        public string TeacherCode { get; set; }

        /// <summary>
        /// The date method to use when ending constituent codes.
        /// </summary>
        public DateMethod UpdateConstituentCodeTimingMode { get; set; }
    }
}
