/*
 * Chooses a one-line description for a newly added person. The checks run in a fixed order: a
 * student with a grade level, then any staff-type role, then a parent or grandparent link to
 * students found in the supplied user map, then alumni, and finally a generic message. The
 * relationship path collects the grade levels of related students and joins them into readable
 * English.
 */
using System.Collections.Generic;
using System.Linq;
using clBLL.nSync;
using static clEnum.cEnum;

namespace BelraNor.Shell
{
	class NewRecordMessageBuilder
	{
		internal static string BuildNewRecordMessage(UserExtendedSync record, Dictionary<int, UserExtendedSync> torbeRaUserMap)
		{
			if (record.HasRole(BaseRoles.Student) && record.StudentInfo != null  && string.IsNullOrEmpty(record.StudentInfo.GradeLevelDescription) == false)
				return string.Format("Enrolled as a new {0} student", record.StudentInfo.GradeLevelDescription);
			if (record.HasRole(BaseRoles.Teacher) || record.HasRole(BaseRoles.Coach) || record.HasRole(BaseRoles.NonTeachingStaff)
				|| record.HasRole(BaseRoles.Advisor) || record.HasRole(BaseRoles.ActivityLeader) || record.HasRole(BaseRoles.DormSupervisor)
				|| record.HasRole(BaseRoles.EducationalConsultant))
				return "Started at our school";
			var relationshipMessage = GetRelationshipMessage(record, torbeRaUserMap);
			if (relationshipMessage != null)
				return relationshipMessage;
			if (record.HasRole(BaseRoles.Alumni))
				return "Learned about another alumni";
			return "New person added";
		}

		private static string GetRelationshipMessage(UserExtendedSync record, Dictionary<int, UserExtendedSync> torbeRaUserMap)
		{
			var parentJuncsWithGradeLevel = new List<string>();
			var grandParentJuncsWithGradeLevel = new List<string>();
			// Only links where this record is user_id1 count, and user_id2 is then looked up as
			// the possible student.
			foreach (var r in record.RelationshipList)
			{
				bool isSub = r.UserId == r.user_id1;
				switch (r.rel_id)
				{
					case (byte)eUserRelationship.Child:
						if (isSub)
						{
							string gradeLevelFromStudentID = GetGradeLevelFromStudentID((int)r.user_id2, torbeRaUserMap);
							if (gradeLevelFromStudentID != null)
								parentJuncsWithGradeLevel.Add(gradeLevelFromStudentID);
						}
						break;

					case (byte)eUserRelationship.Grandchild:
						if (isSub)
						{
							var gradeLevelFromStudentId = GetGradeLevelFromStudentID((int)r.user_id2, torbeRaUserMap);
							if (gradeLevelFromStudentId != null)
								grandParentJuncsWithGradeLevel.Add(gradeLevelFromStudentId);
						}
						break;
				}
			}
			// Returning null lets the caller fall through to the alumni and generic messages.
			if (parentJuncsWithGradeLevel.Count == 0 && grandParentJuncsWithGradeLevel.Count == 0)
				return null;
			string parentString = null;
			List<string> gradeLevels = null;
			// Parent links take priority; grandparent grade levels are used only when no child has
			// a grade level.
			if (parentJuncsWithGradeLevel.Count > 0)
			{
				parentString = "parent";
				gradeLevels = parentJuncsWithGradeLevel;
			}
			else if (grandParentJuncsWithGradeLevel.Count > 0)
			{
				parentString = "grandparent";
				gradeLevels = grandParentJuncsWithGradeLevel;
			}
			gradeLevels = gradeLevels.OrderBy(q => q).ToList();
			// The plural suffix counts grade levels before duplicates are removed, so two children
			// both in "5th" give "New parent of 5th students".
			return string.Format("New {0} of {1} student{2}", parentString,
				CreateGradeLevelString(gradeLevels.Distinct().ToList()), gradeLevels.Count > 1 ? "s" : "");
		}

		private static string GetGradeLevelFromStudentID(int id, Dictionary<int, UserExtendedSync> torbeRaUserMap)
		{
			UserExtendedSync student = null;
			// Returns a grade only for a mapped user who holds the Student role and has non-empty
			// grade text; anything else yields null and is skipped.
			if (torbeRaUserMap.TryGetValue(id, out student) && student != null && 
				student.HasRole(BaseRoles.Student) && student.StudentInfo != null 
				&& string.IsNullOrEmpty(student.StudentInfo.GradeLevelDescription) == false)
			{
				return student.StudentInfo.GradeLevelDescription;
			}
			return null;
		}

		private static string CreateGradeLevelString(List<string> gradeLevels)
		{
			if (gradeLevels.Count == 1)
				return gradeLevels.First();
			if (gradeLevels.Count == 2)
				return string.Join(" and ", gradeLevels);
			// Three or more grade levels become a comma list with "and" before the last, so 6th,
			// 7th, 8th gives "6th, 7th, and 8th".
			return string.Join(", ", gradeLevels.Select((q, i) => i == gradeLevels.Count - 1 ? "and " + q : q));
		}
	}
}
