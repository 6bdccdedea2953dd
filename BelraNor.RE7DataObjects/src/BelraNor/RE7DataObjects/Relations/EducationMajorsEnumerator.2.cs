/*
 * The base UICollectionEnumerator walks the collection. This override supplies its factory, which
 * wraps each data object as an EducationMajorMinor using the base's SessionContext.
 */
#region

using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects.Relations
{
    internal class EducationMajorsEnumerator : UICollectionEnumerator<IEducationMajorMinor>
    {
        internal EducationMajorsEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
            : base(uiCollection, sessionContext)
        {
        }

        protected override IEducationMajorMinor CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new EducationMajorMinor(dataObject, SessionContext);
        }
    }
}
