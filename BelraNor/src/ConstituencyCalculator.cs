/*
 * Decides whether a synced user should be treated as a constituent. ShouldUserBeAConstituent turns
 * the user's roles into flags and then applies exactly one rule: the student rule, the one-parent
 * rule for married parents, the spouse-of-student rule, or a default of true. The parent and
 * spouse rules find the spouse record in the shared TorbeRaUserMap first and otherwise fetch it
 * through a TorbeRaGateway call. Each record fetched that way is added to the map, so later calls
 * with the same parameters reuse it. GetPrimaryUser picks which of two spouses counts, first by
 * the configured gender and then by user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using clBLL.nSync;
using clBLL.nUserManagement;

using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
	internal static class ConstituencyCalculator
	{
		/// <summary>
		/// Bundles everything the calculations read. TorbeRaUserMap is also written to, so sharing
		/// one map across users makes it a growing cache of spouse records. TorbeRaData is only
		/// checked with Contains, to tell whether a cached spouse belongs to the current data set.
		/// </summary>
		internal class ConstituencyCalculatorParameters
		{
			public UserExtendedSync User { get; set; }
			public Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext SessionContext { get; set; }
			public List<UserExtendedSync> TorbeRaData { get; set; }
			public Dictionary<int, UserExtendedSync> TorbeRaUserMap { get; set; }
			public Settings.ParentSettings ParentSettings { get; set; }
			public Settings.StudentSettings StudentSettings { get; set; }
			public Settings.ConnectionSettings ConnectionSettings { get; set; }
			public List<string> GraduatingGradeLevels { get; set; }
			public Settings.RoleSettings RoleSettings { get; set; }
		}

		/// <summary>
		/// Returns the final yes/no for one user; TorbeRaUserMap and ConnectionSettings are only
		/// used when the spouse-based rules are reached.
		/// </summary>
		public static bool ShouldUserBeAConstituent(ConstituencyCalculatorParameters parameters)
		{
			bool isConstituent = false;
			bool isIncomingStudent = false;
			bool isStudent = false;
			bool isPastStudent = false;
			bool isAlumni = false;
			bool isParent = false;
			bool isGrandparent = false;
			bool hasPositiveRulesChange = false;
			// Flags collect over all roles, so one user can be student, parent and staff at once.
			// A staff role only sets hasPositiveRulesChange when its RoleSettings switch is on,
			// and role ids not listed are ignored.
			foreach (RoleSync role in parameters.User.RoleList)
			{
				switch ((BaseRoles)role.base_role_id)
				{
					case BaseRoles.IncomingStudent:
						isIncomingStudent = true;
						break;
					case BaseRoles.Student:
						isStudent = true;
						break;
					case BaseRoles.PastStudent:
						isPastStudent = true;
						break;
					case BaseRoles.Alumni:
						isAlumni = true;
						break;
					case BaseRoles.Parent:
					case BaseRoles.ParentOfIncomingStudent:
					case BaseRoles.ParentOfPastStudent:
					case BaseRoles.ParentOfAlumni:
						isParent = true;
						break;
					case BaseRoles.Grandparent:
					case BaseRoles.GrandparentOfIncomingStudent:
					case BaseRoles.GrandparentOfPastStudent:
					case BaseRoles.GrandparentOfAlumni:
						isGrandparent = true;
						break;

					case BaseRoles.ActivityLeader:
					case BaseRoles.PastActivityLeader:
					case BaseRoles.PendingActivityLeader:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.ActivityLeader;
						break;
					case BaseRoles.Advisor:
					case BaseRoles.PastAdvisor:
					case BaseRoles.PendingAdvisor:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.Advisor;
						break;
					case BaseRoles.Coach:
					case BaseRoles.PastCoach:
					case BaseRoles.PendingCoach:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.Coach;
						break;
					case BaseRoles.DormSupervisor:
					case BaseRoles.PastDormSupervisor:
					case BaseRoles.PendingDormSupervisor:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.DormSupervisor;
						break;
					case BaseRoles.NonTeachingStaff:
					case BaseRoles.PastNonTeachingStaff:
					case BaseRoles.EducationalConsultant:
					case BaseRoles.PendingNonTeachingStaff:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.NonTeachingStaff;
						break;
					case BaseRoles.Teacher:
					case BaseRoles.PastTeacher:
					case BaseRoles.PendingTeacher:
						hasPositiveRulesChange = hasPositiveRulesChange || parameters.RoleSettings.Teacher;
						break;
				}
			}
			// Branch order sets precedence: any student-type role decides the result alone, even
			// if the user is also a parent.
			if (isIncomingStudent || isStudent || isPastStudent || isAlumni)
			{
				// Past students and alumni always qualify; others only in Constituent mode, or
				// when timed at promotion to the graduating grade and in that grade.
				if (parameters.StudentSettings.ConstituentMode == Settings.ConstituentMode.Constituent || isPastStudent || isAlumni)
				{
					isConstituent = true;
				}
				else if (parameters.StudentSettings.ConstituentTimingMode == Settings.ConstituentTimingMode.PromotionToTwelfthGrade && parameters.GraduatingGradeLevels.Any(g => string.Equals(parameters.User.StudentInfo.GradeLevelDescription, g.ToString(), StringComparison.OrdinalIgnoreCase)))
				{
					isConstituent = true;
				}
			}
			else if ((isParent || isGrandparent) && !hasPositiveRulesChange && (parameters.ParentSettings.MarriedCoupleMethod == Settings.MarriedCoupleMethod.OnlyOneParentIsAConstituent))
			{
				isConstituent = ShouldParentBeAConstituent(parameters);
			}
			else if (IsStudentSpouse(parameters))
			{
				// A spouse of a student-type user is a constituent only if the spouse mode is
				// Constituent.
				isConstituent = parameters.StudentSettings.SpouseConstituentMode == Settings.ConstituentMode.Constituent;
			}
			else
			{
				// Users who match none of the rules, including staff with no family roles, are
				// constituents.
				isConstituent = true;
			}
			return isConstituent;
		}

		/// <summary>
		/// Applies the one-parent-per-couple rule. It returns true when there is no spouse
		/// relationship, when the spouse record cannot be found, or when the spouse is an outside
		/// record that is not already a constituent; otherwise only the primary spouse returns
		/// true.
		/// </summary>
		internal static bool ShouldParentBeAConstituent(ConstituencyCalculatorParameters parameters)
		{
			UserExtendedSync userRecord = parameters.User;
			RelationshipSync spouse = userRecord.RelationshipList.FirstOrDefault(r => r.IsSpouse());
			if (spouse != null)
			{
				int spouseId = spouse.GetRelationId();
				bool foundInSyncList;
				UserExtendedSync spouseRecord = null;
				// Check local cache first, then the remote service
				if (!parameters.TorbeRaUserMap.TryGetValue(spouseId, out spouseRecord))
				{
					// A spouse that had to be fetched remotely is never treated as part of
					// TorbeRaData, so the constituent check below runs for it.
					foundInSyncList = false;
					TorbeRaGateway wh = new TorbeRaGateway(parameters.ConnectionSettings.TorbeRaUserName, parameters.ConnectionSettings.TorbeRaPasswordDecrypted, parameters.ConnectionSettings.TorbeRaURLAsString);
					spouseRecord = wh.GetUserById(spouseId);
					if (spouseRecord != null)
					{
						// Only found records are cached, so a missing spouse is fetched again on
						// every call.
						parameters.TorbeRaUserMap.Add(spouseId, spouseRecord);
					}
				}
				else
				{
					foundInSyncList = parameters.TorbeRaData.Contains(spouseRecord);
				}
				if (spouseRecord == null)
				{
					// With no spouse record there is nothing to compete with, so this parent stays
					// a constituent.
					return true;
				}
				// An outside spouse with an external id who is not yet a constituent leaves this
				// user as the constituent. A spouse with no external id skips that check and goes
				// on to the gender comparison.
				if (!foundInSyncList && !string.IsNullOrEmpty(spouseRecord.vendor_external_id) && !SQLHelper.IsConstituent(parameters.SessionContext, spouseRecord.vendor_external_id))
				{
					return true;
				}
				UserExtendedSync primaryUser = GetPrimaryUser(userRecord, spouseRecord, parameters.ParentSettings.ConstituentGenderMode);
				// GetPrimaryUser returns one of its two arguments, so comparing references tells
				// whether this user is the one chosen.
				return (object)userRecord == (object)primaryUser;
			}
			return true;
		}

		/// <summary>
		/// Any mode other than Male prefers Female. Example with Male preferred: a Female with id 5
		/// and a Male with id 9 gives the Male; two Males with ids 5 and 9 give id 5.
		/// </summary>
		internal static UserExtendedSync GetPrimaryUser(UserExtendedSync a, UserExtendedSync b, Settings.ConstituentGenderMode mode)
		{
			var preferredGender = ((mode == Settings.ConstituentGenderMode.Male) ? Gender.Male : Gender.Female);
			Gender genderA = a.GetGender();
			Gender genderB = b.GetGender();
			if (genderA != genderB)
			{
				if (genderA == preferredGender)
				{
					return a;
				}
				if (genderB == preferredGender)
				{
					return b;
				}
				// With different genders and neither preferred, an Unknown gender wins over the
				// other known gender.
				if (genderA == Gender.Unknown)
				{
					return a;
				}
				if (genderB == Gender.Unknown)
				{
					return b;
				}
			}
			// The tie-break by the lower user_id is used for equal genders and for any pair the
			// checks above leave open. It keeps the choice the same whichever spouse is passed as
			// a.
			return (a.user_id < b.user_id) ? a : b;
		}

		/// <summary>
		/// True only when a spouse relationship exists and the spouse record holds a Student,
		/// IncomingStudent, PastStudent or Alumni role. Spouse lookup and caching work as in
		/// ShouldParentBeAConstituent.
		/// </summary>
		internal static bool IsStudentSpouse(ConstituencyCalculatorParameters parameters)
		{
			RelationshipSync spouse = parameters.User.RelationshipList.FirstOrDefault(r => r.IsSpouse());
			if (spouse != null)
			{
				int spouseId = spouse.GetRelationId();
				UserExtendedSync spouseRecord = null;

				// Check local cache first, then the remote service
				if (!parameters.TorbeRaUserMap.TryGetValue(spouseId, out spouseRecord))
				{
					TorbeRaGateway wh = new TorbeRaGateway(parameters.ConnectionSettings.TorbeRaUserName, parameters.ConnectionSettings.TorbeRaPasswordDecrypted, parameters.ConnectionSettings.TorbeRaURLAsString);
					spouseRecord = wh.GetUserById(spouseId);
					if (spouseRecord != null)
					{
						parameters.TorbeRaUserMap.Add(spouseId, spouseRecord);
					}
				}
				if (spouseRecord != null && (spouseRecord.HasRole(BaseRoles.Student) || spouseRecord.HasRole(BaseRoles.IncomingStudent) || spouseRecord.HasRole(BaseRoles.PastStudent) || spouseRecord.HasRole(BaseRoles.Alumni)))
				{
					return true;
				}
			}
			return false;
		}

	}
}
