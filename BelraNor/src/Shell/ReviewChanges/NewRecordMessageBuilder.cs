/*
 * Builds a one-line text describing why a new person record appeared. The cases are tried in a
 * fixed order: a student with a grade level, then any of several staff roles, then a parent or
 * grandparent link to known students, then alumni, and finally a generic message. For
 * relationships, the related student IDs are looked up in the supplied map, and only students with
 * a grade level description count. The grade levels are sorted, duplicates are removed, and the
 * rest are joined into English list form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using clBLL.nSync;
using clBLL.nUserManagement;
using clEnum.cEnum;
using BelraNor;

namespace BelraNor.Shell.ReviewChanges
{
    internal class NewRecordMessageBuilder
    {
        /// <summary>
        /// The first matching case wins, so a record that is both a student with a grade and a
        /// parent gets the student message.
        /// </summary>
        internal static string BuildNewRecordMessage(UserExtendedSync record, Dictionary<int, UserExtendedSync> torbeRaUserMap)
        {
            if (record.HasRole(BaseRoles.Student) && record.StudentInfo != null && !string.IsNullOrEmpty(record.StudentInfo.GradeLevelDescription))
            {
                return string.Format("Enrolled as a new {0} student", record.StudentInfo.GradeLevelDescription);
            }
            else if (record.HasRole(BaseRoles.Teacher) || record.HasRole(BaseRoles.Coach) || record.HasRole(BaseRoles.NonTeachingStaff) ||
                     record.HasRole(BaseRoles.Advisor) || record.HasRole(BaseRoles.ActivityLeader) || record.HasRole(BaseRoles.DormSupervisor) ||
                     record.HasRole(BaseRoles.EducationalConsultant))
            {
                return "Started at our school";
            }

            string relationshipMessage = GetRelationshipMessage(record, torbeRaUserMap);
            if (relationshipMessage != null)
            {
                return relationshipMessage;
            }
            else if (record.HasRole(BaseRoles.Alumni))
            {
                return "Learned about another alumni";
            }

            return "New person added";
        }

        /// <summary>
        /// Returns null when no related student with a grade is found, which lets the caller fall
        /// through to the alumni and default messages.
        /// </summary>
        private static string GetRelationshipMessage(UserExtendedSync record, Dictionary<int, UserExtendedSync> torbeRaUserMap)
        {
            var parentGradeLevels = new List<string>();
            var grandparentGradeLevels = new List<string>();
            foreach (RelationshipSync relationship in record.RelationshipList)
            {
                // Only relationships that list this record as user_id1 are counted. The student is
                // then read from user_id2.
                bool involvesUser = (record.ID == relationship.user_id1);
                switch ((eUserRelationship)relationship.rel_id)
                {
                    case eUserRelationship.Grandparent:
                        if (involvesUser)
                        {
                            string grandparentGradeLevel = GetGradeLevelFromStudentID(relationship.user_id2.Value, torbeRaUserMap);
                            if (grandparentGradeLevel != null)
                            {
                                grandparentGradeLevels.Add(grandparentGradeLevel);
                            }
                        }
                        break;
                    case eUserRelationship.Parent:
                        if (involvesUser)
                        {
                            string parentGradeLevel = GetGradeLevelFromStudentID(relationship.user_id2.Value, torbeRaUserMap);
                            if (parentGradeLevel != null)
                            {
                                parentGradeLevels.Add(parentGradeLevel);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            if (parentGradeLevels.Count == 0 && grandparentGradeLevels.Count == 0)
            {
                return null;
            }

            string relationshipType = null;
            List<string> gradeLevels = null;
            // If both kinds are present, the parent message is chosen and the grandparent levels
            // are dropped.
            if (parentGradeLevels.Count > 0)
            {
                relationshipType = "parent";
                gradeLevels = parentGradeLevels;
            }
            else if (grandparentGradeLevels.Count > 0)
            {
                relationshipType = "grandparent";
                gradeLevels = grandparentGradeLevels;
            }

            gradeLevels = gradeLevels.OrderBy(q => q).ToList();
            // The plural uses the count before Distinct. For example, levels 3rd, 1st and 3rd sort
            // to 1st, 3rd, 3rd, which gives "New parent of 1st and 3rd students". Two children in
            // the same grade give "5th students".
            return String.Format("New {0} of {1} student{2}", relationshipType, CreateGradeLevelString(gradeLevels.Distinct().ToList()), gradeLevels.Count > 1 ? "s" : "");
        }

        private static string GetGradeLevelFromStudentID(int id, Dictionary<int, UserExtendedSync> torbeRaUserMap)
        {
            UserExtendedSync student = null;
            // An ID missing from the map, a null entry, a non-student or a student without a grade
            // description all give null, so that person is left out.
            if (torbeRaUserMap.TryGetValue(id, out student) && student != null && student.HasRole(BaseRoles.Student) && student.StudentInfo != null && !string.IsNullOrEmpty(student.StudentInfo.GradeLevelDescription))
            {
                return student.StudentInfo.GradeLevelDescription;
            }
            return null;
        }

        private static string CreateGradeLevelString(List<string> gradeLevels)
        {
            switch (gradeLevels.Count)
            {
                case 1:
                    return gradeLevels.First();
                case 2:
                    return String.Join(" and ", gradeLevels);
                default:
                    // With three or more levels, "and " is put before the last one. For example,
                    // 1st, 2nd and 4th become "1st, 2nd, and 4th".
                    return String.Join(", ", gradeLevels.Select((q, i) => i == gradeLevels.Count - 1 ? "and " + q : q));
            }
        }
    }
}
