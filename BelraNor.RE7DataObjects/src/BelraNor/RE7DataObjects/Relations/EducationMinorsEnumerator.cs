/*
 * Works the same way as the majors enumerator: each data object from the UI collection becomes an
 * EducationMajorMinor bound to the session context.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects.Relations
{
    internal class EducationMinorsEnumerator : UICollectionEnumerator<IEducationMajorMinor>
    {
        internal EducationMinorsEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext) : base(uiCollection, sessionContext) { }

        /// <summary>
        /// SessionContext is read from the base class, which receives it through the constructor's
        /// base call.
        /// </summary>
        protected override IEducationMajorMinor CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new EducationMajorMinor(dataObject, SessionContext);
        }
    }
}
