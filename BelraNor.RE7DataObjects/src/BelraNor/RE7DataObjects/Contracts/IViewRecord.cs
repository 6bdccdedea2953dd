using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// IViewRecord.
    /// </summary>
    public interface IViewRecord
    {
        /// <summary>
        /// Addresses of the record. The contract sets no rule on whether an empty record carries an
        /// empty list or null, so callers should allow for both.
        /// </summary>
        List<IViewAddress> Addresses { get; set; }
        /// <summary>
        /// Phones of the record. Each entry has its own Inactive flag, so inactive numbers can sit
        /// in this list beside active ones.
        /// </summary>
        List<IViewPhone> Phones { get; set; }
        /// <summary>
        /// Schooling history of the record, one entry per education relation.
        /// </summary>
        List <IViewEducationRelation> EducationRelations { get; set; }
        /// <summary>
        /// Employer ties of the record. The contract does not limit how many entries may set
        /// IsPrimary.
        /// </summary>
        List<IViewOrganizationRelation> OrganizationRelations { get; set; }

        #region Properties 

        /// <summary>
        /// LookupID.
        /// </summary>
        string LookupID { get; set; }

        /// <summary>
        /// ID.
        /// </summary>
        int ID { get; set; }

        /// <summary>
        /// ImportID.
        /// </summary>
        string ImportID { get; set; }

        /// <summary>
        /// FirstName.
        /// </summary>
        string FirstName { get; set; }

        /// <summary>
        /// LastName.
        /// </summary>
        string LastName { get; set; }

        /// <summary>
        /// Title1.
        /// </summary>
        string Title1 { get; set; }

        /// <summary>
        /// MiddleName.
        /// </summary>
        string MiddleName { get; set; }

        /// <summary>
        /// Suffix1.
        /// </summary>
        string Suffix1 { get; set; }

        /// <summary>
        /// MaidenName.
        /// </summary>
        string MaidenName { get; set; }

        /// <summary>
        /// NickName.
        /// </summary>
        string NickName { get; set; }

        /// <summary>
        /// DateOfBirth.
        /// </summary>
        string DateOfBirth { get; set; }

        /// <summary>
        /// Gender.
        /// </summary>
        Gender Gender { get; set; }

        /// <summary>
        /// Religion.
        /// </summary>
        string Religion { get; set; }

        /// <summary>
        /// Ethnicity.
        /// </summary>
        string Ethnicity { get; set; }

        /// <summary>
        /// SpouseFirstName.
        /// </summary>
        string SpouseFirstName { get; set; }

        /// <summary>
        /// SpouseLastName.
        /// </summary>
        string SpouseLastName { get; set; }

        #endregion
    }
}
