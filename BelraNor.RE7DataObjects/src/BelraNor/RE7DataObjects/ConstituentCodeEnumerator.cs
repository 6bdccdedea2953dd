/*
 * Enumerates a UI collection and wraps each data object as an IConstituentCode.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
  internal class ConstituentCodeEnumerator : UICollectionEnumerator<IConstituentCode>
  {
    internal ConstituentCodeEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
      : base(uiCollection, sessionContext)
    {
    }
    protected override IConstituentCode CreateObjectWrapper(IBBDataObject dataObject)
    {
      // Each wrapper gets the base class's SessionContext, so every item from this enumerator
      // shares one session.
      return new ConstituentCode(dataObject, SessionContext);
    }
  }
}
