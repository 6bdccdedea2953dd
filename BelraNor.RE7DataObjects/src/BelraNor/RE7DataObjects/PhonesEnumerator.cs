/*
 * Presents a UI collection's data objects as Phone objects through the base enumerator's wrapper
 * factory.
 */
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
	internal class PhonesEnumerator : UICollectionEnumerator<Phone>
	{
        internal PhonesEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
			: base(uiCollection, sessionContext)
		{}

		protected override Phone CreateObjectWrapper(IBBDataObject dataObject)
		{
			// Each Phone also receives the base's session context.
			return new Phone(dataObject, base.SessionContext);
		}
	}
}
