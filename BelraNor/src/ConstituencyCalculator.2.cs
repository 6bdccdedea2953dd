/*
 * Decides whether a user should be a constituent, using the user's base roles and the settings
 * objects carried in a ConstituencyCalculatorParameters bag. ShouldUserBeAConstituent turns the
 * role list into flags. Student-type users then follow the student settings. Other users go
 * through ShouldParentBeAConstituent, the student-spouse check, or default to true.
 * IsStudentSpouse resolves the spouse through the shared TorbeRaUserMap and falls back to a
 * gateway fetch, whose results it stores back into that map. GetPrimaryUser picks one of two users
 * by a preferred gender, then by the lower user_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelraNor.Settings;

namespace BelraNor
{
    static partial class ConstituencyCalculator
    {
        /// <summary>
        /// Determines if user should be a constituent.
        /// </summary>
        /// <param name="parameters">Calculator parameters.</param>
        /// <returns>True if user should be constituent.</returns>
        public static bool ShouldUserBeAConstituent(ConstituencyCalculatorParameters parameters)
        {
            // Starts false, and only the student branch can leave it false: a current or incoming
            // student outside Constituent mode, who is not in a graduating grade or not under
            // OnlyOnGraduation timing.
            var retVal = false;

            //Identify roles 
            var isPotentialStudentOrFamily = false;
            // Flags are set across all roles, so a user with several roles can raise several flags
            // at once.
            var isPotentialPastStudentOrFamily = false;
            var isCurrentStudent = false;
            var isAlumnus = false;
            var isParentOfStudent = false;
            var isGrandparentOfStudent = false;
            var isSpecialRole = false;

            // Roles whose base id has no case below leave every flag untouched.
            foreach (var r in parameters.User.RoleList)
            {
                // The numeric base_role_id is cast to the enum; an id with no matching case simply
                // falls through the switch.
                var roleBase = (BaseRoles)r.base_role_id;
                switch (roleBase)
                {
                    case BaseRoles.IncomingStudent:
                        isPotentialStudentOrFamily = true;
                        break;
                    case BaseRoles.Student:
                        isCurrentStudent = true;
                        break;
                    case BaseRoles.PastStudent:
                        isPotentialPastStudentOrFamily = true;
                        break;
                    case BaseRoles.Alumni:
                        isAlumnus = true;
                        break;
                    case BaseRoles.Parent:
                    // All parent variants collapse into one flag, and the grandparent variants
                    // below collapse likewise.
                    case BaseRoles.ParentOfIncomingStudent:
                    case BaseRoles.ParentOfPastStudent:
                    case BaseRoles.ParentOfAlumni:
                        isParentOfStudent = true;
                        break;
                    case BaseRoles.Grandparent:
                    case BaseRoles.GrandparentOfIncomingStudent:
                    case BaseRoles.GrandparentOfPastStudent:
                    case BaseRoles.GrandparentOfAlumni:
                        isGrandparentOfStudent = true;
                        break;
                    case BaseRoles.ActivityLeader:
                    case BaseRoles.PastActivityLeader:
                    case BaseRoles.PendingActivityLeader:
                        // A staff-type role counts as special only when its RoleSettings switch is
                        // on, and the || keeps the flag true once set. Example: Coach with Coach
                        // off, then Teacher with Teacher on, gives true.
                        isSpecialRole = isSpecialRole || parameters.RoleSettings.ActivityLeader;
                        break;
                    case BaseRoles.Advisor:
                    case BaseRoles.PastAdvisor:
                    case BaseRoles.PendingAdvisor:
                        isSpecialRole = isSpecialRole || parameters.RoleSettings.Advisor;
                        break;
                    case BaseRoles.Coach:
                    case BaseRoles.PastCoach:     
                    case BaseRoles.PendingCoach:
                        isSpecialRole = isSpecialRole || parameters.RoleSettings.Coach;
                        break;
                    case BaseRoles.DormSupervisor:
                    case BaseRoles.PastDormSupervisor:
                    case BaseRoles.PendingDormSupervisor:
                        isSpecialRole = isSpecialRole || parameters.RoleSettings.DormSupervisor;
                        break;
                    case BaseRoles.NonTeachingStaff:
                    case BaseRoles.PastNonTeachingStaff:
                    // EducationalConsultant is governed by the NonTeachingStaff setting.
                    case BaseRoles.EducationalConsultant:
                    case BaseRoles.PendingNonTeachingStaff:
                        isSpecialRole =  isSpecialRole || parameters.RoleSettings.NonTeachingStaff;
                        break;
                    case BaseRoles.Teacher:
                    case BaseRoles.PendingTeacher:
                    case BaseRoles.PastTeacher:
                        isSpecialRole = isSpecialRole || parameters.RoleSettings.Teacher;
                        break;
                }
            }

            // Any student-type role takes precedence, so a student who is also a parent or staff
            // member never reaches the parent logic.
            if (isPotentialStudentOrFamily || isPotentialPastStudentOrFamily || isCurrentStudent || isAlumnus)
            {
                // Past students and alumni are always constituents here; current and incoming
                // students are constituents only when the mode is Constituent.
                if (parameters.StudentSettings.ConstituentMode == ConstituentMode.Constituent || isPotentialPastStudentOrFamily || isAlumnus)
                {
                    retVal = true;
                }
                else if (parameters.StudentSettings.ConstituentTimingMode == ConstituentTimingMode.OnlyOnGraduation)
                {
                    // Compares the grade description case-insensitively with each graduating
                    // grade, so "grade 12" matches "Grade 12". Any other timing mode leaves the
                    // result false.
                    if (parameters.GraduatingGradeLevels.Any(g => String.Equals(parameters.User.StudentInfo.GradeLevelDescription, g.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        retVal = true;
                    }
                }
            }
            else
            {
                // The parent path is taken only for parents or grandparents who hold no enabled
                // special role, and only under OnlyOneParentIsAConstituent. Otherwise the spouse
                // check runs.
                if ((isParentOfStudent || isGrandparentOfStudent) && !isSpecialRole && parameters.ParentSettings.MarriedCoupleMethod == MarriedCoupleMethod.OnlyOneParentIsAConstituent)
                {
                    retVal = ShouldParentBeAConstituent(parameters);
                } else if (IsStudentSpouse(parameters))
                {
                    // A student's spouse follows the separate spouse mode.
                    retVal = parameters.StudentSettings.SpouseConstituentMode == ConstituentMode.Constituent;
                } else
                {
                    // Everyone else, including users with no recognised role, is a constituent.
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// When the genders differ, the user matching the mode's gender wins; if neither matches,
        /// an Unknown gender wins. Otherwise the lower user_id wins, and equal ids return user2.
        /// Example: Female id 9 and Male id 4 under Male mode give id 4. Any mode other than Male
        /// is treated as Female.
        /// </summary>
        internal static clBLL.nSync.UserExtendedSync GetPrimaryUser(clBLL.nSync.UserExtendedSync user1, clBLL.nSync.UserExtendedSync user2, ConstituentGenderMode mode)
        {
            var modeGender = mode == ConstituentGenderMode.Male ? RE7DataObjects.Contracts.Gender.Male : RE7DataObjects.Contracts.Gender.Female;
            var gender1 = user1.GetGender();
            var gender2 = user2.GetGender();
            if (gender1 != gender2)
            {
                if (gender1 == modeGender) { return user1; }
                if (gender2 == modeGender) { return user2; }
                if (gender1 == RE7DataObjects.Contracts.Gender.Unknown) { return user1; }
                if (gender2 == RE7DataObjects.Contracts.Gender.Unknown) { return user2; }
            }
            return user1.user_id < user2.user_id ? user1 : user2;
        }

        internal static bool IsStudentSpouse(ConstituencyCalculatorParameters parameters)
        {
            var thisUser = parameters.User;
            // Only the first spouse relationship is examined.
            var spouse = thisUser.RelationshipList.FirstOrDefault(r => r.IsSpouse());
            if (spouse != null)
            {
                var spouseId = spouse.GetRelationId();
                clBLL.nSync.UserExtendedSync spouseUser = null;
                // A cache miss opens a gateway with the connection settings and fetches the user
                // by id.
                if (!parameters.TorbeRaUserMap.TryGetValue(spouseId, out spouseUser))
                {
                    var gateway = new TorbeRaGateway(parameters.ConnectionSettings.TorbeRaUserName, parameters.ConnectionSettings.TorbeRaPasswordDecrypted, parameters.ConnectionSettings.TorbeRaURLAsString);
                    spouseUser = gateway.GetUserById(spouseId);
                    // Only found users are cached, so a spouse id that returns null is fetched
                    // again on every later call.
                    if (spouseUser != null)
                    {
                        parameters.TorbeRaUserMap.Add(spouseId, spouseUser);
                    }
                }
                if (spouseUser != null)
                {
                    // True when the spouse holds any student, incoming, past-student or alumni
                    // role.
                    return spouseUser.HasRole(BaseRoles.Student) || spouseUser.HasRole(BaseRoles.IncomingStudent) || spouseUser.HasRole(BaseRoles.PastStudent) || spouseUser.HasRole(BaseRoles.Alumni);
                }
            }
            return false;
        }

        /// <summary>
        /// Shared input for the calculator methods. TorbeRaUserMap is written to by
        /// IsStudentSpouse, so reusing one map across calls shares fetched users. It must be
        /// non-null once a spouse relationship is found.
        /// </summary>
        internal class ConstituencyCalculatorParameters
        {
            public clBLL.nSync.UserExtendedSync User { get; set; }
            public Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext SessionContext { get; set; } 
            public List<clBLL.nSync.UserExtendedSync> TorbeRaData { get; set; }
            public Dictionary<int, clBLL.nSync.UserExtendedSync> TorbeRaUserMap { get; set; }
            public ParentSettings ParentSettings { get; set; }
            public StudentSettings StudentSettings { get; set; }
            public ConnectionSettings ConnectionSettings { get; set; }
            public List<string> GraduatingGradeLevels { get; set; }
            public RoleSettings RoleSettings { get; set; }
        }
    }
}
