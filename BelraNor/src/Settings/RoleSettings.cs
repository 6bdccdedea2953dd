using System.Collections.Generic;
using System.Linq;

namespace BelraNor.Settings
{
    /// <summary>
    /// Used to configure which BaseRoles to use when performing a synchronization.
    /// </summary>
    public sealed class RoleSettings : RE7Streamable
    {
        /// <summary>
        /// Constructor - default options are different depending on the setup stage.
        /// </summary>
        public RoleSettings()
        {
            // The stage is read from PluginMain.ConnectionSettings, so those settings must be
            // loaded before a RoleSettings is constructed or deserialized.
            if (PluginMain.ConnectionSettings.ConfigurationStage == ConfigurationStage.ConnectionSettings)
            {
                // New configuration, adding constituent roles - show current active roles
                SetDefaults();
            }
            else
            {
                // Already configured, default to all roles so that they don't accidentially remove all of their
                // constituent codes.
                SetDefaultsForAlreadyConfigured();
            }
        }

        /// <summary>
        /// On a new setup only current students and current parents start selected. Every other
        /// student, relationship and employee role starts off.
        /// </summary>
        private void SetDefaults()
        {
            // Student roles
            CurrentStudents = true;
            PastStudents = false;
            Alumni = false;

            // Relationship roles
            CurrentParents = true;
            ParentsOfPastStudents = false;
            ParentsOfAlumni = false;
            CurrentGrandparents = false;
            GrandparentsOfPastStudents = false;
            GrandparentsOfAlumni = false;

            // Employee roles
            ActivityLeader = false;
            Advisor = false;
            Coach = false;
            DormSupervisor = false;
            NonTeachingStaff = false;
            Teacher = false;
        }

        /// <summary>
        /// On an existing setup every role starts selected. A role that was never stored therefore
        /// stays included, instead of quietly dropping the constituent codes that go with it.
        /// </summary>
        private void SetDefaultsForAlreadyConfigured()
        {
            // Student roles
            CurrentStudents = true; // Current/Incoming
            PastStudents = true; // Past
            Alumni = true; // Graduated

            // Relationship roles - applies to current for parents, past for students, graduated for students
            CurrentParents = true; // Parent/ParentOfIncoming
            ParentsOfPastStudents = true; // ParentOfPast
            ParentsOfAlumni = true; // ParentOfGraduated
            CurrentGrandparents = true; // Grandparent/GrandparentOfIncoming
            GrandparentsOfPastStudents = true; // GrandparentOfPast
            GrandparentsOfAlumni = true; // GrandparentOfGraduated

            // Employee roles
            ActivityLeader = true; // Active, Pending, Inactive
            Advisor = true; // Active, Pending, Inactive
            Coach = true; // Active, Pending, Inactive
            DormSupervisor = true; // Active, Pending, Inactive
            NonTeachingStaff = true; // Active, Pending, Inactive
            Teacher = true; // Active, Pending, Inactive
        }

        /// <summary>
        /// Synchronize students in current/incoming student status.
        /// </summary>
        public bool CurrentStudents { get; set; }

        /// <summary>
        /// Synchronize students in past student status.
        /// </summary>
        public bool PastStudents { get; set; }

        /// <summary>
        /// Synchronize students in alumni status.
        /// </summary>
        public bool Alumni { get; set; }

        /// <summary>
        /// Synchronize current/incoming student parents.
        /// </summary>
        public bool CurrentParents { get; set; }

        /// <summary>
        /// Synchronize past student parents.
        /// </summary>
        public bool ParentsOfPastStudents { get; set; }

        /// <summary>
        /// Synchronize alumni parents.
        /// </summary>
        public bool ParentsOfAlumni { get; set; }

        /// <summary>
        /// Synchronize current/incoming student grandparents.
        /// </summary>
        public bool CurrentGrandparents { get; set; }

        /// <summary>
        /// Synchronize past student grandparents.
        /// </summary>
        public bool GrandparentsOfPastStudents { get; set; }

        /// <summary>
        /// Synchronize alumni grandparents.
        /// </summary>
        public bool GrandparentsOfAlumni { get; set; }

        /// <summary>
        /// Synchronize employees with activity leader roles.
        /// </summary>
        public bool ActivityLeader { get; set; }

        /// <summary>
        /// Synchronize employees with advisor roles.
        /// </summary>
        public bool Advisor { get; set; }

        /// <summary>
        /// Synchronize employees with coach roles.
        /// </summary>
        public bool Coach { get; set; }

        /// <summary>
        /// Synchronize employees with dorm supervisor roles.
        /// </summary>
        public bool DormSupervisor { get; set; }

        /// <summary>
        /// Synchronize employees with non teaching staff roles.
        /// </summary>
        public bool NonTeachingStaff { get; set; }

        /// <summary>
        /// Synchronize employees with teacher roles.
        /// </summary>
        public bool Teacher { get; set; }

        /// <summary>
        /// Deprecated, custom control removed.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Employees")]
        public bool EmployeesDeprecated { get; set; }

        /// <summary>
        /// True if any of the relationship types are selected.
        /// </summary>
        public bool AnyRelationshipRoles
        {
            // Relationship roles cover parents and grandparents only. Student and employee flags
            // do not count here.
            get { return AnyParentRoles || AnyGrandparentRoles; }
        }

        /// <summary>
        /// True if any of the parent types are selected.
        /// </summary>
        public bool AnyParentRoles
        {
            get { return CurrentParents || ParentsOfPastStudents || ParentsOfAlumni; }
        }

        /// <summary>
        /// True if any of the grandparent types are selected.
        /// </summary>
        public bool AnyGrandparentRoles
        {
            get { return CurrentGrandparents || GrandparentsOfPastStudents || GrandparentsOfAlumni; }
        }

        /// <summary>
        /// True if any of the student types are selected.
        /// </summary>
        public bool AnyStudentRoles
        {
            get { return CurrentStudents || PastStudents || Alumni; }
        }

        /// <summary>
        /// True if any of the past student types are selected.
        /// </summary>
        public bool AnyFormerStudentRoles
        {
            // This is the same as AnyStudentRoles except that CurrentStudents is left out.
            get { return PastStudents || Alumni; }
        }

        /// <summary>
        /// True if all student roles are selected.
        /// </summary>
        public bool AllStudentRoles
        {
            get { return CurrentStudents && PastStudents && Alumni; }
        }

        /// <summary>
        /// True if any of the employee types are selected.
        /// </summary>
        public bool AnyEmployeeRoles
        {
            get { return ActivityLeader || Advisor || Coach || DormSupervisor || NonTeachingStaff || Teacher; }
        }

        /// <summary>
        /// True if any Student, Parent, Grandparent or Employee roles are selected.
        /// </summary>
        public bool AnyRoles
        {
            // This is false only when every individual flag is false. EmployeesDeprecated is not
            // considered.
            get { return AnyEmployeeRoles || AnyStudentRoles || AnyRelationshipRoles; }
        }

        /// <summary>
        /// Returns the list of roles that are to be included in the synchronization - returns a comma separated list of the int values.
        /// </summary>
        public string IncludedRoleList
        {
            // Some options map to more than one BaseRoles value. For example, CurrentStudents adds
            // Student and IncomingStudent, and NonTeachingStaff adds four values, including
            // EducationalConsultant.
            get
            {
                var roles = new List<BaseRoles>();
                if (CurrentStudents)
                    roles.AddRange(new[] { BaseRoles.Student, BaseRoles.IncomingStudent });
                if (PastStudents)
                    roles.Add(BaseRoles.PastStudent);
                if (Alumni)
                    roles.Add(BaseRoles.Alumni);
                if (CurrentParents)
                    roles.AddRange(new[] { BaseRoles.Parent, BaseRoles.ParentOfIncomingStudent });
                if (ParentsOfPastStudents)
                    roles.Add(BaseRoles.ParentOfPastStudent);
                if (ParentsOfAlumni)
                    roles.Add(BaseRoles.ParentOfAlumni);
                if (CurrentGrandparents)
                    roles.AddRange(new[] { BaseRoles.Grandparent, BaseRoles.GrandparentOfIncomingStudent });
                if (GrandparentsOfPastStudents)
                    roles.Add(BaseRoles.GrandparentOfPastStudent);
                if (GrandparentsOfAlumni)
                    roles.Add(BaseRoles.GrandparentOfAlumni);
                // Each employee flag includes the active, past and pending forms of its role, so
                // one checkbox covers all three statuses.
                if (ActivityLeader)
                    roles.AddRange(new[] { BaseRoles.ActivityLeader, BaseRoles.PastActivityLeader, BaseRoles.PendingActivityLeader });
                if (Advisor)
                    roles.AddRange(new[] { BaseRoles.Advisor, BaseRoles.PastAdvisor, BaseRoles.PendingAdvisor });
                if (Coach)
                    roles.AddRange(new[] { BaseRoles.Coach, BaseRoles.PastCoach, BaseRoles.PendingCoach });
                if (DormSupervisor)
                    roles.AddRange(new[] { BaseRoles.DormSupervisor, BaseRoles.PastDormSupervisor, BaseRoles.PendingDormSupervisor });
                if (NonTeachingStaff)
                    roles.AddRange(new[] { BaseRoles.NonTeachingStaff, BaseRoles.PastNonTeachingStaff, BaseRoles.PendingNonTeachingStaff, BaseRoles.EducationalConsultant });
                if (Teacher)
                    roles.AddRange(new[] { BaseRoles.Teacher, BaseRoles.PastTeacher, BaseRoles.PendingTeacher });

                // The result is the integer values joined by commas, with no spaces and no
                // duplicates, since each flag adds distinct members. If nothing is selected, the
                // result is an empty string.
                return string.Join(",", roles.Select(i => (int)i).ToArray());
            }
        }
    }
}
