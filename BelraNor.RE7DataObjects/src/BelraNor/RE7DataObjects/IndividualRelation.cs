/*
 * Represents a link from an individual to another record and writes lists of such links through
 * IndividualRelationInternal. A relation either wraps a record summary, which then supplies
 * RelationID and makes it read-only, or holds a plain relation ID. The code setters translate
 * values through the relationships code table using SessionContext, so the context has to be set
 * before RelationCode or ReciprocalRelationCode are assigned. For each relation, Save loads the
 * stored relationship by its numeric Id or creates a new one, skips data that has not changed, and
 * otherwise copies and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class IndividualRelation : IIndividualRelation
    {
        /// <summary>
        /// When non-null, this supplies RelationID and blocks the RelationID setter; only
        /// constructors assign it.
        /// </summary>
        IRecordSummary _individual;
        /// <summary>
        /// Read by RelationID only while _individual is null.
        /// </summary>
        int _relationId;

        string _relationCode, _reciprocalRelatonCode;

        public IndividualRelation() { }

        public IndividualRelation(IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }
        
        public IndividualRelation(IRecordSummary individual)
        {
            _individual = individual;
        }

        public IndividualRelation(IRecordSummary individual, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
            _individual = individual;
        }

        /// <summary>
        /// SessionContext is assigned before CopyFrom because CopyFrom sets both codes, and their
        /// setters look values up with the context; Id is copied here since CopyFrom leaves it out.
        /// </summary>
        internal IndividualRelation(IIndividualRelation relation, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
            Id = relation.Id;
            CopyFrom(relation);
        }

        /// <summary>
        /// Used by the code setters; stays null after the parameterless or summary-only
        /// constructors.
        /// </summary>
        internal IBBSessionContext SessionContext { get; set; }

        public IRecordSummary RelationRecordSummary
        {
            get { return _individual; }
        }

        public string Id { get; internal set; }

        public int ConstitID
        {
            // ConstitID is not held on this type, so both accessors throw; AreEqual and CopyFrom
            // never touch it.
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public int RelationID
        {
            get
            {
                // A relation built from a record summary reports that summary's ID and ignores
                // _relationId.
                if (_individual != null)
                    return _individual.ID;

                return _relationId;
            }
            set
            {
                if (_individual != null)
                    throw new InvalidOperationException("The relation Id may not be set when the Individual Relation was created for a Record Summary.");
                
                _relationId = value;
            }
        }

        public string RelationCode
        {
            get { return _relationCode; }
            set
            {
                // Stores the display value the code table returns for the given value, so the
                // getter may return a different string than was assigned.
                _relationCode = CodeTableServer.GetCodeTableDisplayValue(SessionContext,
                    ECodeTableNumbers.tbnumRelationships, value);
            }
        }

        public string ReciprocalRelationCode
        {
            get { return _reciprocalRelatonCode; }
            set
            {
                _reciprocalRelatonCode = CodeTableServer.GetCodeTableDisplayValue(SessionContext,
                    ECodeTableNumbers.tbnumRelationships, value);
            }
        }

        /// <summary>
        /// indicates where this relation is in the sequence of of an individual's relations
        /// </summary>
        public int Sequence { get; set; }

        public bool IsSpouse { get; set; }

        public bool SoftCreditGifts { get; set; }

        public string RelationFirstName { get; set; }

        public string RelationLastName { get; set; }

        public bool PendingDeletion { get; set; }

        /// <summary>
        /// Returns false when either argument is null, even when both are. Strings are compared
        /// ordinally, and the names and PendingDeletion are not compared.
        /// </summary>
        public static bool AreEqual(IIndividualRelation a, IIndividualRelation b)
        {
            return a != null && b != null
                && string.Equals(a.Id, b.Id, StringComparison.Ordinal)
                && a.RelationID == b.RelationID
                && string.Equals(a.RelationCode, b.RelationCode, StringComparison.Ordinal)
                && string.Equals(a.ReciprocalRelationCode, b.ReciprocalRelationCode, StringComparison.Ordinal)
                && a.IsSpouse == b.IsSpouse
                && a.SoftCreditGifts == b.SoftCreditGifts
                && a.Sequence == b.Sequence;
        }

        /// <summary>
        /// Copies most of the misc information from the supplied relation.
        /// This excludes the Id property and ConstitID property. Both of which
        /// are explicitly set on Save.
        /// </summary>
        /// <param name="relation">the relation from which to copy the misc data</param>
        public void CopyFrom(IIndividualRelation relation)
        {
            // Goes through the RelationID setter, so copying into a relation built from a record
            // summary throws InvalidOperationException.
            RelationID = relation.RelationID;
            // Both codes pass through their setters, so this copy holds display values looked up
            // with this instance's SessionContext.
            RelationCode = relation.RelationCode;
            ReciprocalRelationCode = relation.ReciprocalRelationCode;
            Sequence = relation.Sequence;
            IsSpouse = relation.IsSpouse;
            SoftCreditGifts = relation.SoftCreditGifts;
            RelationFirstName = relation.RelationFirstName;
            RelationLastName = relation.RelationLastName;
        }

        /// <summary>
        /// Each item goes through the single-item Save with the same constitID and sets. An
        /// exception from one item stops all later items, including the deletion pass.
        /// </summary>
        public static void Save(
            List<IIndividualRelation> individualRelations,
            IBBSessionContext sessionContext,
            int constitID,
            HashSet<int> finalizedConstituents,
            HashSet<int> convertedToConstituents)
        {
            // saving non deleted first to ensure that spouses are created before the non spouse relations
            // this ensures proper sequencing of relations
            foreach (var individualRelation in individualRelations.Where(i => !i.PendingDeletion))
                Save(individualRelation, sessionContext, constitID, finalizedConstituents, convertedToConstituents);

            // process deleted after creating all with the correct sequencing
            foreach (var individualRelation in individualRelations.Where(i => i.PendingDeletion))
                Save(individualRelation, sessionContext, constitID, finalizedConstituents, convertedToConstituents);
        }

        /// <summary>
        /// Writes one relation for constituent constitID. The two sets are only read, keyed by
        /// RelationID.
        /// </summary>
        public static void Save(
            IIndividualRelation individualRelation,
            IBBSessionContext sessionContext,
            int constitID,
            HashSet<int> finalizedConstituents,
            HashSet<int> convertedToConstituents)
        {
            // Declared outside the try so that the finally block can dispose whatever was created,
            // including on early returns.
            IndividualRelationInternal relation = null;

            try
            {
                // A spouse who was converted to a constituent gets SoftCreditGifts forced on, and
                // this changes the caller's object before any other check.
                if (individualRelation.IsSpouse && convertedToConstituents.Contains(individualRelation.RelationID))
                {
                    individualRelation.SoftCreditGifts = true;
                }

                int relationshipId;
                // A numeric Id marks an existing stored relationship. For example, Id "42" loads
                // relationship 42, while a null or non-numeric Id creates a new one for constitID.
                if (int.TryParse(individualRelation.Id, out relationshipId))
                {
                    if (individualRelation.PendingDeletion && !SQLHelper.DoesRelationshipExist(sessionContext, relationshipId))
                        // no need to re-delete / update
                        return;

                    relation = new IndividualRelationInternal(relationshipId, sessionContext);
                }
                else
                {
                    // A new spouse link whose related record is already finalized is skipped
                    // without writing.
                    if (individualRelation.IsSpouse && finalizedConstituents.Contains(individualRelation.RelationID))
                        // spouse has been previously finalized
                        return;

                    relation = new IndividualRelationInternal(sessionContext) {ConstitID = constitID};
                }

                var isSpouse = individualRelation.IsSpouse;
                // Only spouse relations can be deleted here. A pending deletion of a non-spouse
                // throws InvalidOperationException, which propagates to the caller.
                if (individualRelation.PendingDeletion)
                {
                    if (isSpouse)
                        relation.Delete();
                    else
                        throw new InvalidOperationException();
                    return;
                }

                // Skips the write when the loaded relation already matches on every field AreEqual
                // compares; a change only to the names does not trigger a save.
                if (AreEqual(relation, individualRelation))
                    // no need to update
                    return;

                relation.CopyFrom(individualRelation);
                relation.Save();
            }
            finally
            {
                // The relation is still null when an early return happens before it is created,
                // for example for a relationship that is already gone.
                if (relation != null)
                    relation.Dispose();
            }
        }
    }
}
