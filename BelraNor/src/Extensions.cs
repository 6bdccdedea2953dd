using System;
using System.Linq;
using clBLL.nSync;
using clEnum.emTree;
using BelraNor.RE7DataObjects.Contracts;

// ReSharper disable once CheckNamespace
namespace BelraNor
{
    /// <summary>
    /// Extension methods for the User Extended Sync object.
    /// </summary>
    public static class UserExtendedSyncExtensions
    {
        /// <summary>
        /// Gets the gender.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The gender of the specified person.</returns>
        public static Gender GetGender(this UserExtendedSync user)
        {
            // Any value other than the four single-letter codes "m", "f", "o" and "n" stays
            // NotSpecified. This includes null and empty.
            Gender gd = Gender.NotSpecified;
            if (!string.IsNullOrEmpty(user.gender))
            {
                // The comparison ignores case, so "M" and "m" both map to Male.
                if (string.Equals(user.gender, "m", StringComparison.OrdinalIgnoreCase))
                {
                    gd = Gender.Male;
                }
                else if (string.Equals(user.gender, "f", StringComparison.OrdinalIgnoreCase))
                {
                    gd = Gender.Female;
                }
                else if (string.Equals(user.gender, "o", StringComparison.OrdinalIgnoreCase))
                {
                    gd = Gender.Other;
                }
                else if (string.Equals(user.gender, "n", StringComparison.OrdinalIgnoreCase))
                {
                    gd = Gender.NoGender;
                }
            }

            return gd;
        }

        /// <summary>
        /// Determins whether the specified base role exists within the user's roles.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="baseRoleId">The base role identifier.</param>
        /// <returns>True if the specified base role exists within the user's roles.</returns>
        public static bool HasRole(this UserExtendedSync user, BaseRoles baseRoleId)
        {
            // The enum is cast to int once so the predicate compares against the raw base_role_id
            // value.
            var id = (int)baseRoleId;
            return user.RoleList.Exists(n => n.base_role_id == id);
        }

        /// <summary>
        /// Gets the grouping mode.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>The grouping mode within RE7 to use for the specfied user.</returns>
        public static GroupingMode GetGroupingMode(this UserExtendedSync user)
        {
            // This flag is set by any staff, alumni, past or pending role. A student role still
            // overrides it, because the student case returns straight away.
            var isFamily = false;
            // A null role list gives Family.
            if (user.RoleList != null)
            {
                foreach (var role in user.RoleList)
                {
                    // Role ids outside both case groups are ignored and do not change the result.
                    switch ((BaseRoles)role.base_role_id)
                    {
                        case BaseRoles.Student:
                        case BaseRoles.IncomingStudent:
                            // The first Student or IncomingStudent role found wins, even if a
                            // staff-type role appeared earlier in the list.
                            return GroupingMode.Student;
                        case BaseRoles.Teacher:
                        case BaseRoles.Alumni:
                        case BaseRoles.Coach:
                        case BaseRoles.NonTeachingStaff:
                        case BaseRoles.PastTeacher:
                        case BaseRoles.PastNonTeachingStaff:
                        case BaseRoles.PastCoach:
                        case BaseRoles.PastStudent:
                        case BaseRoles.Advisor:
                        case BaseRoles.PastAdvisor:
                        case BaseRoles.DormSupervisor:
                        case BaseRoles.PastDormSupervisor:
                        case BaseRoles.ActivityLeader:
                        case BaseRoles.PastActivityLeader:
                        case BaseRoles.EducationalConsultant:
                        case BaseRoles.PendingTeacher:
                        case BaseRoles.PendingCoach:
                        case BaseRoles.PendingNonTeachingStaff:
                        case BaseRoles.PendingAdvisor:
                        case BaseRoles.PendingDormSupervisor:
                        case BaseRoles.PendingActivityLeader:
                            isFamily = true;
                            break;
                    }
                }
            }

            // A set flag gives FacultyStaffAlumni. No roles, or only roles outside the listed
            // cases, give Family.
            return isFamily ? GroupingMode.FacultyStaffAlumni : GroupingMode.Family;
        }

        /// <summary>
        /// Determines if the user is recently an alumni.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>True if the user is recently an Alumni.</returns>
        public static bool IsRecentAlumni(this UserExtendedSync user)
        {
            return IsRecentRole(user, 17);
        }

        /// <summary>
        /// Determines if the user is recently a Past Student.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns>True if the user is recently a Past Student.</returns>
        public static bool IsRecentPastStudent(this UserExtendedSync user)
        {
            return IsRecentRole(user, 562);
        }

        private static bool IsRecentRole(UserExtendedSync user, int roleId)
        {
            // Only the first entry with this base_role_id is checked.
            var role = user.RoleList.FirstOrDefault(r => r.base_role_id == roleId);
            // Recent means the role changed after the user's last sync. Both dates must be set and
            // a vendor external id must be present. Example: last sync on day 1 and role modified
            // on day 5 gives true. Equal dates give false because the comparison is strict.
            return role != null &&
                   !string.IsNullOrEmpty(user.vendor_external_id) &&
                   user.LastSyncDate != DateTime.MinValue &&
                   role.ModifyDate != DateTime.MinValue &&
                   user.LastSyncDate < role.ModifyDate;
        }
    }

    /// <summary>
    /// Extension methods for the Relationship Sync object.
    /// </summary>
    public static class RelationshipSyncExtensions
    {
        /// <summary>
        /// Gets the relation identifier.
        /// </summary>
        /// <param name="relationship">The relationship.</param>
        /// <returns>The specified relationship's ID to the user.</returns>
        /// <exception cref="System.ArgumentNullException">relationship</exception>
        public static int GetRelationId(this RelationshipSync relationship)
        {
            // A missing id on either side is reported as an ArgumentNullException for the whole
            // relationship.
            if (relationship == null || !relationship.user_id1.HasValue || !relationship.user_id2.HasValue)
            {
                throw new ArgumentNullException("relationship");
            }

            // This returns the side that is not UserId. Example: user_id1=5 and user_id2=9 with
            // UserId=5 gives 9, and UserId=9 gives 5. If UserId matches neither side, say
            // UserId=3, it gives 5.
            return relationship.UserId != relationship.user_id1.Value ? relationship.user_id1.Value : relationship.user_id2.Value;
        }

        /// <summary>
        /// Determines whether the specified relationship is a spousal relationship.
        /// </summary>
        /// <param name="relationship">The relationship.</param>
        /// <returns>True if the relationship is a spousal relationship.</returns>
        public static bool IsSpouse(this RelationshipSync relationship)
        {
            // Only these three rel_id values count as spousal. Every other value returns false.
            return relationship.rel_id == 57 ||
                    relationship.rel_id == 56 ||
                    relationship.rel_id == 51;
        }
    }
}
