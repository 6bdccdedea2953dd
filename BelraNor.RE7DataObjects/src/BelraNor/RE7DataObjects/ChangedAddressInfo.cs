/*
 * Carries two addresses, an updated one and a historical one, as settable properties with no logic
 * of their own.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ChangedAddressInfo
    {
        #region Public Properties

        public IAddress UpdatedAddress
        {
            get;
            set;
        }

        public IAddress HistoricalAddress
        {
            get;
            set;
        }

        #endregion
    }
}
