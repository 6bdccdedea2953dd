/*
 * Wraps one individual-relationship record held in a COM data object and reads and writes its
 * fields by numeric index through the DataObject indexer, with every value stored as a string. The
 * first two constructors create the top object through CreateTopObject, and the one-argument form
 * passes ID 0. The third adopts an existing data object and session as they are. Code fields are
 * set through SetCodeTableFieldValue against the relationships code table, and flags go through
 * the shared bool helpers. Save commits the record and clears the cached Id, and Dispose or the
 * finalizer terminates and releases the COM object once.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class IndividualRelationInternal : DataObjectBase, IIndividualRelation, System.IDisposable
    {
        #region Private enumerations
        /// <summary>
        /// Values are field indexes in the data object, not ordinals, so renumbering any member
        /// changes which field a property reads or writes.
        /// </summary>
        private enum FieldConstant
        {
            Id = 6,
            ConstitID = 2,
            RelationID = 13,
            RelationCode = 12,
            ReciprocalRelationCode = 11,
            Sequence = 14,
            IsSpouse = 16,
            IsHeadOfHouseHold = 17,
            ConstitAddressID = 71,
            FirstName = 59,
            LastName = 61,
            SoftCreditGifts = 20
        }


        #endregion

        #region Private vars
        /// <summary>
        /// Cached Id; a null or empty value makes the getter read the field again.
        /// </summary>
        private string _id = null;
        /// <summary>
        /// Ensures CloseDown runs at most once across Dispose and the finalizer.
        /// </summary>
        private bool disposed = false;
        #endregion

        // These constructors are responsible for setting the session context and data object
        public IndividualRelationInternal(IBBSessionContext sessionContext)
        {
            Initialize(0, sessionContext);
        }

        public IndividualRelationInternal(int ID, IBBSessionContext sessionContext)
        {
            Initialize(ID, sessionContext);
        }

        /// <summary>
        /// Skips Initialize, so no top object is created here; CloseDown later acts on this object
        /// only if it implements IBBTopObject.
        /// </summary>
        public IndividualRelationInternal(IBBDataObject individual, IBBSessionContext sessionContext)
        {
            DataObject = individual;
            SessionContext = sessionContext;
        }

        #region IIndividualRelation Members

        /// <summary>
        /// Loads the top object for ID through CreateTopObject; the one-argument constructor
        /// supplies 0.
        /// </summary>
        private void Initialize(int ID, IBBSessionContext sessionContext)
        {
            SessionContext = sessionContext;
            DataObject = CreateTopObject(sessionContext, "ConstitData7.CIndividual2", ID, false);
        }

        public string Id
        {
            get
            {
                // Negative numeric ids are replaced by "", which is not kept as a cache, so the
                // field is read again on every access. For example, "-1" returns "", "42" is
                // cached and returned, and non-numeric text is cached as it is.
                if (string.IsNullOrEmpty(_id))
                {
                    _id = DataObject[(int) FieldConstant.Id];
                    int iID = 0;
                    if (int.TryParse(_id, out iID))
                    {
                        if (iID < 0) _id = "";
                    }
                    return _id;
                }

                return _id;
            }
        }

        public int ConstitID
        {
            get
            {
                // int.Parse throws when the field is empty, unlike Sequence and ConstitAddressID,
                // which return 0.
                return int.Parse(DataObject[(int) FieldConstant.ConstitID]);
            }
            set
            {
                DataObject[(int)FieldConstant.ConstitID] = value.ToString();
            }
        }

        public IRecordSummary RelationRecordSummary
        {
            get
            {
                throw new System.InvalidOperationException();
            }
        }

        public int RelationID
        {
            get
            {
                return int.Parse(DataObject[(int)FieldConstant.RelationID]);
            }
            set
            {
                DataObject[(int)FieldConstant.RelationID] = value.ToString();
            }
        }

        public string RelationCode
        {
            get
            {
                return DataObject[(int)FieldConstant.RelationCode];
            }
            set
            {
                // Writes through the code-table helper for tbnumRelationships rather than the raw
                // indexer used by the numeric fields.
                SetCodeTableFieldValue((int)FieldConstant.RelationCode, value,
                                       SessionContext, ECodeTableNumbers.tbnumRelationships, true);
            }
        }

        public string ReciprocalRelationCode
        {
            get
            {
                return DataObject[(int)FieldConstant.ReciprocalRelationCode];
            }
            set
            {
                SetCodeTableFieldValue((int) FieldConstant.ReciprocalRelationCode,
                                       value, SessionContext, ECodeTableNumbers.tbnumRelationships, true);
            }
        }

        public int Sequence
        {
            get
            {
                // An empty field reads as 0, and any other non-numeric text makes int.Parse throw.
                string sequence = DataObject[(int) FieldConstant.Sequence];
                if (!string.IsNullOrEmpty(sequence))
                {
                    return int.Parse(sequence);
                }
                return 0;
            }
            set
            {
                DataObject[(int)FieldConstant.Sequence] = value.ToString();
            }
        }

        public bool IsSpouse
        {
            get
            {
                return GetBoolFieldValue((int)FieldConstant.IsSpouse);
            }
            set
            {
                SetBoolFieldValue((int)FieldConstant.IsSpouse, value);
            }
        }

        public bool SoftCreditGifts
        {
            get
            {
                return GetBoolFieldValue((int)FieldConstant.SoftCreditGifts);
            }
            set
            {
                SetBoolFieldValue((int)FieldConstant.SoftCreditGifts, value);
            }
        }

        public int ConstitAddressID
        {
            get
            {
                // Same rule as Sequence: an empty field gives 0.
                string constitAddressId = DataObject[(int)FieldConstant.ConstitAddressID];
                if (!string.IsNullOrEmpty(constitAddressId))
                {
                    return int.Parse(constitAddressId);
                }
                return 0;
            }
            set
            {
                DataObject[(int)FieldConstant.ConstitAddressID] = value.ToString();
            }
        }

        public string RelationFirstName
        {
            get { return DataObject[(int)FieldConstant.FirstName]; }
            set { throw new System.NotImplementedException(); }
        }

        public string RelationLastName
        {
            get { return DataObject[(int)FieldConstant.LastName]; }
            set { throw new System.NotImplementedException(); }
        }

        public bool PendingDeletion
        {
            get
            {
                throw new System.NotImplementedException();
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        public void CopyFrom(IIndividualRelation relation)
        {
            // Compares the stored string with the incoming ID's text, so RelationID is written
            // only when they differ; a stored "15" against 15 skips the write.
            if (DataObject[(int)FieldConstant.RelationID] != relation.RelationID.ToString())
            {
                RelationID = relation.RelationID;
            }
            // ConstitID, ConstitAddressID and the names are not copied; the two codes go through
            // their code-table setters.
            RelationCode = relation.RelationCode;
            ReciprocalRelationCode = relation.ReciprocalRelationCode;
            Sequence = relation.Sequence;
            IsSpouse = relation.IsSpouse;
            SoftCreditGifts = relation.SoftCreditGifts;
        }

        public void Delete()
        {
            ((IBBTopObject)DataObject).Delete();
        }

        /// <summary>
        /// Requires a data object that implements IBBTopObject, otherwise the cast throws.
        /// </summary>
        public void Save()
        {
            ((IBBTopObject)DataObject).Save();
            // Clears the cache so the next Id read fetches the field from the saved object.
            _id = null;
        }

        #endregion

        #region IDispose
        // This method is responsible for terminating the BB Data Object.
        private void CloseDown()
        {
            // The is check already excludes null, and objects that don't implement IBBTopObject
            // are neither closed down nor released.
            if (DataObject != null && DataObject is IBBTopObject)
            {
                // Terminate the Data Object.
                ((IBBTopObject)DataObject).CloseDown();

                // Dispose the COM DataObject 
                ComObject.Release(DataObject);
                // Clearing the reference keeps any later call from releasing the same COM object
                // again.
                DataObject = null;
            }
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, or the finalizer after Dispose, do nothing.
            if (disposed)
                return;

            // Runs for both the disposing and finalizer paths, since the only resource is the COM
            // data object.
            CloseDown();

            disposed = true;
        }

        /// <summary>
        /// This method is responsible for cleaning up any resources allocated to its BB Data Object.
        /// </summary>
        ~IndividualRelationInternal()
        {
            // Finalizer path, reached only when Dispose was not called, because Dispose suppresses
            // finalization.
            Dispose(false);
        }

        #endregion


    }
}
