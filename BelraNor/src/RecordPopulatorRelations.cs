/*
 * Merges a school user's education and occupation data, in place, into the lists of education and
 * organization relations of a host record. Each update method matches the host relations to the
 * user's items and sorts the matches. It then updates the matched relations, adds new ones for
 * user items that have no match, and numbers Sequence in match order. Relations with no user
 * counterpart stay in the lists, and only their primary flag may change. GetRelationFromRecordID
 * builds a relation that points at an existing host record.
 */
using System.Collections.Generic;
using System.Linq;
using clBLL.nSync;
using clBLL.nUserManagement;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    internal static partial class RecordPopulator
    {
        /// <summary>
        /// The school's own education record of a student or alumnus comes first, then the user's
        /// other schools, matched and numbered as phones are. Host-only educations are kept.
        /// </summary>
        public static void UpdateEducationRecords(List<RepositoryItem> repoMap, List<IEducationRelation> educations, UserExtendedSync user, string schoolName, IBBSessionContext sessionContext, bool hasEnrollmentData)
        {
            // When the school's own education is handled, sequence is moved past it, so the user's
            // other schools are then numbered from 2.
            int sequence = 1;
            bool isIncomingStudent = user.HasRole(BaseRoles.IncomingStudent), isStudent = user.HasRole(BaseRoles.Student);
            bool isPastStudent = user.HasRole(BaseRoles.PastStudent), isAlumni = user.HasRole(BaseRoles.Alumni);
            if (user.StudentInfo != null && (isIncomingStudent || isStudent || isPastStudent || isAlumni))
            {
                // The school setting is turned into its display value in the schools code table.
                // An existing education whose School equals that value, ignoring case, is reused;
                // otherwise a new one is added to the list.
                string school = CodeTableServer.GetCodeTableDisplayValue(sessionContext, ECodeTableNumbers.tbnumSchools, schoolName);
                IEducationRelation education = educations.FirstOrDefault(e => string.Equals(e.School, school, System.StringComparison.OrdinalIgnoreCase));
                if (education == null)
                {
                    education = new EducationRelation(sessionContext);
                    educations.Add(education);
                }

                education.IsStudentInformationRecord = true;
                UpdateStudentInformation(education, user, user.StudentInfo, school, GetStudentStatus(isIncomingStudent, isStudent, isAlumni), isAlumni, hasEnrollmentData);
                sequence++;
            }

            // Host educations flagged as the school's own record are left out of matching, so no
            // user education can claim them.
            List<EducationRelationMatch> matches = MatchEducations(educations.Where(e => !e.IsStudentInformationRecord).ToList(), user.EducationList.ToList(), sessionContext);
            matches.Sort(EducationRelationMatch.Compare);
            // Matches with no user education are host-only educations. They are skipped, so they
            // keep their data and their old Sequence.
            foreach (EducationRelationMatch match in matches.Where(m => m.WHEducation != null))
            {
                if (match.Education == null)
                {
                    match.Education = new EducationRelation(sessionContext);
                    educations.Add(match.Education);
                }

                UpdateEducationRecord(repoMap, match.Education, match.WHEducation);
                match.Education.Sequence = sequence++;
            }
        }

        /// <summary>
        /// Each occupation updates its matched organization relation, or a new one. Unless
        /// business processing is the legacy one, the current occupation's relation is the
        /// primary business and no other is.
        /// </summary>
        public static void UpdateBusinessRecords(List<RepositoryItem> repoMap, List<IOrganizationRelation> organizations, List<Occupation> occupations, IBBSessionContext sessionContext, bool useLegacyBusinessProcessing)
        {
            List<OrganizationRelationMatch> matches = MatchOrganizations(organizations, occupations);
            matches.Sort(OrganizationRelationMatch.Compare);

            int sequence = 1;
            foreach (OrganizationRelationMatch match in matches)
            {
                // A host-only organization relation stays in the list. Outside legacy processing
                // it loses primary status, so only a current occupation's relation can end up
                // primary. Its Sequence is not renumbered.
                if (match.Occupation == null)
                {
                    if (!useLegacyBusinessProcessing)
                    {
                        match.Organization.IsPrimary = false;
                    }
                    continue;
                }

                if (match.Organization == null)
                {
                    // A new relation is named after the business, cut to 60 characters, and a null
                    // or empty name becomes N/A. For example, a 75-character name keeps its first
                    // 60 characters.
                    string businessName = match.Occupation.business_name;
                    match.Organization = new OrganizationRelation(sessionContext)
                    {
                        OrganizationName = string.IsNullOrEmpty(businessName) ? "N/A" : businessName.Substring(0, System.Math.Min(businessName.Length, 60)),
                        Address = new ViewAddress()
                    };
                    organizations.Add(match.Organization);
                }

                UpdateBusinessRecord(repoMap, match.Organization, match.Occupation);
                if (!useLegacyBusinessProcessing)
                {
                    // current is a nullable bool compared with true, so null counts as not
                    // current. When several occupations are current, each of their relations is
                    // set primary here.
                    match.Organization.IsPrimary = match.Occupation.current == true;
                }
                // Sequence counts only the relations that are matched to occupations, starting
                // from 1.
                match.Organization.Sequence = sequence++;
            }
        }

        /// <summary>
        /// A relation to an existing host record, with the gender of that record.
        /// </summary>
        private static IIndividualRelation GetRelationFromRecordID(int recordId, ref Gender relationGender, IBBSessionContext sessionContext)
        {
            // The whole record is loaded to read its gender, which overwrites the caller's value
            // through ref, and its first name.
            IViewRecord relative = ViewRecord.LoadRecord(sessionContext, recordId, PluginMain.FieldFormatter);
            relationGender = relative.Gender;

            return new IndividualRelation(sessionContext)
            {
                RelationID = recordId,
                RelationFirstName = relative.FirstName
            };
        }
    }
}
