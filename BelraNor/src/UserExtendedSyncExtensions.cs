/*
 * Adds read-only queries to UserExtendedSync that interpret its raw gender code and role list.
 * They cover gender mapping, role membership, which grouping a user falls into, and whether an
 * alumni or past-student role changed after the user's last sync.
 */
using System;
using System.Linq;
using clBLL.nSync;
using static clEnum.cEnum;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	public static class UserExtendedSyncExtensions
	{
		public static Gender GetGender(this UserExtendedSync user)
		{
			var gender = Gender.Other;

			// Codes compare case-insensitively: m and f map to Male and Female, o and n to
			// Unknown, and an empty or any other code stays Other.
			if (string.IsNullOrEmpty(user.gender) == false)
			{
				if (string.Equals(user.gender, "m", StringComparison.OrdinalIgnoreCase))
					gender = Gender.Male;
				else if (string.Equals(user.gender, "f", StringComparison.OrdinalIgnoreCase))
					gender = Gender.Female;
				else if (string.Equals(user.gender, "o", StringComparison.OrdinalIgnoreCase))
					gender = Gender.Unknown;
				else if (string.Equals(user.gender, "n", StringComparison.OrdinalIgnoreCase))
					gender = Gender.Unknown;
			}

			return gender;
		}

		public static bool HasRole(this UserExtendedSync user, BaseRoles baseRoleId)
		{
			int roleId = (int)baseRoleId;
			// True when any role entry has the matching base_role_id.
			return user.RoleList.Exists(n => n.base_role_id == roleId);
		}

		public static GroupingMode GetGroupingMode(this UserExtendedSync user)
		{
			var hasFacultyStaffOrAlumniRole = false;
			GroupingMode mode;
			if (user.RoleList != null)
			{
				foreach (var rle in user.RoleList)
				{
					switch ((BaseRoles)rle.base_role_id)
					{
						case BaseRoles.Student:
						case BaseRoles.IncomingStudent:
							// A student role ends the scan at once, so it wins over any faculty or
							// alumni role listed before it.
							return GroupingMode.Student;
						case BaseRoles.Teacher:
						case BaseRoles.NonTeachingStaff:
						case BaseRoles.Coach:
						case BaseRoles.Alumni:
						case BaseRoles.PastTeacher:
						case BaseRoles.PastNonTeachingStaff:
						case BaseRoles.PastCoach:
						case BaseRoles.PastStudent:
						case BaseRoles.Advisor:
						case BaseRoles.PastAdvisor:
						case BaseRoles.ActivityLeader:
						case BaseRoles.PastActivityLeader:
						case BaseRoles.DormSupervisor:
						case BaseRoles.PastDormSupervisor:
						case BaseRoles.EducationalConsultant:
						case BaseRoles.PendingTeacher:
						case BaseRoles.PendingCoach:
						case BaseRoles.PendingNonTeachingStaff:
						case BaseRoles.PendingAdvisor:
						case BaseRoles.PendingActivityLeader:
						case BaseRoles.PendingDormSupervisor:
							hasFacultyStaffOrAlumniRole = true;
							break;
						default:
							// Do nothing
							break;
					}
				}
			}
			// A null or empty role list, or one holding only unlisted roles, gives Family.
			if (!hasFacultyStaffOrAlumniRole)
				mode = GroupingMode.Family;
			else
				mode = GroupingMode.FacultyStaffAlumni;

			return mode;
		}

		public static bool IsRecentAlumni(this UserExtendedSync user)
		{
			return IsRecentRole(user, (int)BaseRoles.Alumni);
		}

		public static bool IsRecentPastStudent(this UserExtendedSync user)
		{
			return IsRecentRole(user, (int)BaseRoles.PastStudent);
		}

		private static bool IsRecentRole(UserExtendedSync user, int roleId)
		{
			// Only the first role entry with this id is examined.
			var role = user.RoleList.FirstOrDefault(r => r.base_role_id == roleId);

			// True only when the user has an external id, both dates are set and the role was
			// modified after the last sync; a role modified a day after the last sync gives true,
			// and one modified before it gives false.
			return role != null
				&& String.IsNullOrEmpty(user.vendor_external_id) == false
				&& user.LastSyncDate != DateTime.MinValue
				&& role.ModifyDate != DateTime.MinValue
				&& user.LastSyncDate < role.ModifyDate;
		}

	}
}
