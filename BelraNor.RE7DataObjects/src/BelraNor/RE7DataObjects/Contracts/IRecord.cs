using System;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// Combines the record summary, phones parent and IDisposable, and adds saving and
    /// relationships.
    /// </summary>
    public interface IRecord : IImportable, IRecordSummary, IDisposable, IPhonesParent
    {
        void RefreshRelationships();
        void Save();
        /// <summary>
        /// Takes the sets of constituent IDs already finalized and already converted to
        /// constituents.
        /// </summary>
        void SaveRelationships(
            HashSet<Int32> finalizedConstituents, 
            HashSet<Int32> convertedToConstituents);
        void CloseDownDataObject();
        void Dispose();
        IAddresses Addresses { get; }
        List<IIndividualRelation> IndividualRelations { get; }
        List<IEducationRelation> EducationRelations { get; }
        List<IOrganizationRelation> OrganizationRelations { get; }
        IConstituentCodes ConstituentCodes { get; }
        string LookupID { get; set; }
        /// <summary>
        /// The summary only reads ID; this interface also lets it be set.
        /// </summary>
        Int32 ID { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string OrganizationName { get; set; }
        string Title1 { get; set; }
        string MiddleName { get; set; }
        string Suffix1 { get; set; }
        string MaidenName { get; set; }
        string NickName { get; set; }
        DateTime? DateOfBirth { get; set; }
        /// <summary>
        /// The new modifier hides the read-only Gender from IRecordSummary with a settable one.
        /// </summary>
        new Gender Gender { get; set; }
        string Religion { get; set; }
        string Ethnicity { get; set; }
        bool IsDeceased { get; set; }
        DateTime? DeceasedDate { get; set; }
        string MaritalStatus { get; set; }
        bool IsConstituent { get; set; }
        /// <summary>
        /// To properly use this setter you must be sure that it is called
        /// only after all addresses has been added (including links).
        /// The setter has no way of knowing how often it is called.
        /// Addresses are added at the end of the Addresses collection
        /// so the setter does not know when all addresses has been added,
        /// thus the setter will set the business address as a primary
        /// address for every address updated with it. At the end only
        /// the last call to the setter will matter, thus the setter should
        /// only get called with the business address after all addresses
        /// which need to be updated/added have been added and saved.
        /// </summary>
        IViewAddress BusinessAddressToSave { get; set; }
        bool IsOrganization { get; }
        bool IsIndividual { get; }
        bool HasSpouse { get; }
        int IntegrationID { get; }

        void SetAsIndividual();
        void SetAsOrganization();
        void ShowForm();
    }
}
