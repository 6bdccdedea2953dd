using System.Linq;
using BelraNor.RE7DataObjects;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor
{
    internal partial class SyncItem
    {
        /// <summary>
        /// Builds the record this user becomes: the linked record opened for editing, or a new
        /// individual, filled from the user's data.
        /// </summary>
        private void EnsureModifiedRecordLoaded()
        {
            if (_modifiedRecord == null && SessionContext != null)
            {
                if (_existingRecordId.HasValue)
                {
                    _modifiedRecord = new Record(SessionContext, _existingRecordId.Value);
                }
                else
                {
                    _modifiedRecord = new Record(SessionContext);
                    _modifiedRecord.SetAsIndividual();
                }

                LoadUserExtended();
            }
        }

        /// <summary>
        /// Links the user to the host record picked in the host's constituent search; nothing
        /// changes when the search is cancelled.
        /// </summary>
        public void Link()
        {
            int recordId = Record.ShowConstituentSearch(SessionContext);
            if (recordId > 0)
            {
                Link(recordId);
            }
        }

        /// <summary>
        /// Links the user to an existing host record. The records and differences built so far
        /// are dropped and are built again against that record.
        /// </summary>
        public void Link(int recordId)
        {
            Dispose();
            _differenceList = null;
            _existingRecordId = recordId;
            _isLinked = true;
        }

        /// <summary>
        /// Writes the business address to the primary business relation of the saved record,
        /// which is also the record's preferred address when the school marks it primary.
        /// </summary>
        public void SaveBusinessAddress()
        {
            IViewAddress businessAddress = ModifiedRecord == null ? null : ModifiedRecord.BusinessAddressToSave;
            if (businessAddress == null)
            {
                return;
            }

            int relationId = 0;
            using (var record = new Record(SessionContext, ((IRecordSummary)this).ID, true))
            {
                var primaryBusiness = record.OrganizationRelations.FirstOrDefault(r => r.IsPrimary);
                if (primaryBusiness == null || !int.TryParse(primaryBusiness.Id, out relationId))
                {
                    return;
                }
            }

            using (var relation = new OrganizationRelationInternal(relationId, SessionContext))
            {
                var address = (IAddress)relation.Address;
                address.Type = businessAddress.Type;
                address.Country = businessAddress.Country;
                address.Block = businessAddress.Block;
                address.City = businessAddress.City;
                address.State = businessAddress.State;
                address.Zipcode = businessAddress.Zipcode;
                address.Region = businessAddress.Region;
                if (businessAddress.IsPrimary)
                {
                    address.SetAsPrimary();
                }
                relation.Save();
            }
        }
    }
}
