/*
 * Enumerates a UI collection as IEducationMajorMinor items, pairing each raw data object with the
 * session context that the constructor passes to the base enumerator.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects.Relations
{
    internal class EducationMajorsEnumerator : UICollectionEnumerator<IEducationMajorMinor>
    {
        internal EducationMajorsEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext) : base(uiCollection, sessionContext) { }

        /// <summary>
        /// Minors use this same EducationMajorMinor wrapper type, so the two enumerators yield
        /// interchangeable items.
        /// </summary>
        protected override IEducationMajorMinor CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new EducationMajorMinor(dataObject, SessionContext);
        }
    }
}
