/*
 * Holds one organization relationship for a constituent and saves it through
 * OrganizationRelationInternal. The Industry and Profession setters store the CodeTableServer
 * lookup result, and CopyFrom builds its own copy of Address. Save loads the record by numeric Id
 * or creates one for the constituent, and writes only when AreEqual reports a difference. Before
 * writing it calls RemoveDuplicateWebAddresses on the internal object. Afterwards it copies the
 * saved values back, and for the concrete type it also copies back the Id.
 */
using System;
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.BBInterfaces.Constituents;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class OrganizationRelation : IOrganizationRelation, IImportable
    {
        /// <summary>
        /// These fields hold the lookup result from their setters, not the raw assigned value; with
        /// a null SessionContext the lookup receives a null context.
        /// </summary>
        private string _industry;

        private string _profession;

        public OrganizationRelation()
        {
        }

        public OrganizationRelation(IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
        }

        /// <summary>
        /// Sets SessionContext first so the Industry and Profession lookups inside CopyFrom use it;
        /// Id is copied here because CopyFrom skips it.
        /// </summary>
        internal OrganizationRelation(IOrganizationRelation relation, IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
            this.Id = relation.Id;
            this.CopyFrom(relation);
        }

        internal IBBSessionContext SessionContext { get; set; }

        #region IOrganizationRelation Members

        public string Id { get; internal set; }

        /// <summary>
        /// Both accessors throw NotSupportedException; the constituent id is passed to Save
        /// instead.
        /// </summary>
        public int ConstitID
        {
            get { throw new NotSupportedException(); }
            set
            { throw new NotSupportedException(); }
        }

        public string Industry
        {
            get { return this._industry; }
            set { this._industry = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumIndustries, value); }
        }

        public string Position { get; set; }

        public string Profession
        {
            get { return this._profession; }
            set { this._profession = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumProfessions, value); }
        }

        public string ImportID { get; set; }

        public bool IsEmployee { get; set; }

        public bool IsPrimary { get; set; }

        public string DateFrom { get; set; }

        public string DateTo { get; set; }

        public string OrganizationName { get; set; }

        public int OrganizationID { get; set; }

        public IViewAddress Address { get; set; }

        public string WebAddress { get; set; }

        public int Sequence { get; set; }

        #endregion


        /// <summary>
        /// CopyFrom copies this from the source relation, but AreEqual does not compare it, so a
        /// change to it alone does not make Save write.
        /// </summary>
        public bool WasPrimary { get; set; }

        /// <summary>
        /// Returns false if either side is null; OrganizationName, Address, ImportID and WasPrimary
        /// are not compared, so Save does not write edits limited to them.
        /// </summary>
        public static bool AreEqual(IOrganizationRelation a, IOrganizationRelation b) {
            return
                a != null &&
                b != null &&
                string.Equals(a.Id, b.Id, StringComparison.Ordinal) &&
                a.OrganizationID == b.OrganizationID &&
                string.Equals(a.Industry, b.Industry, StringComparison.Ordinal) &&
                string.Equals(a.Position, b.Position, StringComparison.Ordinal) &&
                string.Equals(a.Profession, b.Profession, StringComparison.Ordinal) &&
                a.IsEmployee == b.IsEmployee &&
                a.IsPrimary == b.IsPrimary &&
                a.DateFrom == b.DateFrom &&
                a.DateTo == b.DateTo &&
                a.WebAddress == b.WebAddress &&
                a.Sequence == b.Sequence;
        }

        /// <summary>
        /// Does not copy Id; Industry and Profession pass through this object's lookup setters
        /// again.
        /// </summary>
        public void CopyFrom(IOrganizationRelation relation)
        {
            this.OrganizationID = relation.OrganizationID;
            this.OrganizationName = relation.OrganizationName;
            this.Industry = relation.Industry;
            this.Position = relation.Position;
            this.Profession = relation.Profession;
            this.IsEmployee = relation.IsEmployee;
            this.IsPrimary = relation.IsPrimary;
            this.DateFrom = relation.DateFrom;
            this.DateTo = relation.DateTo;
            this.WebAddress = relation.WebAddress;
            this.ImportID = relation.ImportID;
            this.Sequence = relation.Sequence;
            this.WasPrimary = relation.WasPrimary;

            // Builds a new ViewAddress so this object does not share the source's address
            // instance. A null source Address leaves this Address null.
            var address = relation.Address;
            this.Address = address == null ? null : new ViewAddress{
              Type = address.Type,
              Block = address.Block,
              City = address.City,
              State = address.State,
              Zipcode = address.Zipcode,
              Country = address.Country,
              Region = address.Region,
              IsBusiness = address.IsBusiness
            };
        }

        #region Save

        /// <summary>
        /// Saves items in list order; an exception from one item stops the rest, and earlier items
        /// remain saved.
        /// </summary>
        public static void Save(List<IOrganizationRelation> organizationRelations, IBBSessionContext sessionContext, int constitID)
        {
            foreach (IOrganizationRelation assoc in organizationRelations)
            {
                Save(assoc, sessionContext, constitID);
            }
        }

        public static void Save(IOrganizationRelation organizationRelation, IBBSessionContext sessionContext, int constitID)
        {
            OrganizationRelationInternal existingInternal = null;
            try
            {
                int assocId;
                // For example, Id "17" loads record 17, while a null or non-numeric Id creates a
                // new record whose ConstitID is the constitID argument.
                if (Int32.TryParse(organizationRelation.Id, out assocId))
                {  
                    existingInternal = new OrganizationRelationInternal(assocId, sessionContext);
                }
                else
                {
                    existingInternal = new OrganizationRelationInternal(sessionContext);
                    existingInternal.ConstitID = constitID;
                }

                if (!OrganizationRelation.AreEqual(existingInternal, organizationRelation))
                {
                    existingInternal.CopyFrom(organizationRelation);
                    
                    // Runs after the caller's values are copied in and before Save, so it acts on
                    // the values about to be written.
                    existingInternal.RemoveDuplicateWebAddresses();
                    existingInternal.Save();
                    // Copying back refreshes the caller's object with the saved values, and for an
                    // OrganizationRelation that includes a new Address instance; the Id is written
                    // back only for the concrete type because its setter is internal.
                    organizationRelation.CopyFrom(existingInternal);
                    var savedRelation = organizationRelation as OrganizationRelation;
                    if (savedRelation != null)
                        savedRelation.Id = existingInternal.Id;
                }
            }
            finally
            {
                // The internal object is disposed even when loading or saving throws.
                if (existingInternal != null)
                    existingInternal.Dispose();
            }
        }
        #endregion
    }
}
