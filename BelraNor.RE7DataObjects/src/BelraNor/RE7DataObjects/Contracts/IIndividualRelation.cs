/*
 * Relationship between a constituent and another individual, with relation and reciprocal codes,
 * spouse and soft-credit flags, and a PendingDeletion mark.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IIndividualRelation
    {
        string Id { get; }
        /// <summary>
        /// Summary of the related record; it is read-only, while RelationID can be set.
        /// </summary>
        IRecordSummary RelationRecordSummary { get; }
        int ConstitID { get; set; }
        int RelationID { get; set; }
        string RelationCode { get; set; }
        string ReciprocalRelationCode { get ; set ; }
        int Sequence { get; set; }
        bool IsSpouse { get; set; } // RE7 DataObject cannot tell us this
        bool SoftCreditGifts { get; set; }
        string RelationFirstName { get; set; }
        string RelationLastName { get; set; }
        bool PendingDeletion { get; set; }

        void CopyFrom(IIndividualRelation relation);
    }
}
