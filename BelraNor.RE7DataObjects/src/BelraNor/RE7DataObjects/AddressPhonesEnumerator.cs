/*
 * Adapts the generic UI collection enumerator to produce AddressPhone wrappers, each built from a
 * data object plus the enumerator's session context.
 */
using Eltelix.DataPortal;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.BBUtility;
using Eltelix.PIA.RE7.RE7Framework;

namespace BelraNor.RE7DataObjects {
    internal class AddressPhonesEnumerator : UICollectionEnumerator<AddressPhone> {
        /// <summary>
        /// Both arguments pass unchanged to the base class, and this subclass adds no state of its
        /// own.
        /// </summary>
        internal AddressPhonesEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
                : base(uiCollection, sessionContext) {

        }

        protected override AddressPhone CreateObjectWrapper(IBBDataObject dataObject) {
            return new AddressPhone(dataObject, SessionContext);

        }
    }

  
}
