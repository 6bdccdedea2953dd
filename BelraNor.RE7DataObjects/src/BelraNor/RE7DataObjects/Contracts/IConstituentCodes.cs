using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IConstituentCodes : IEnumerable<IConstituentCode>
    {
        IConstituentCode Add();
        /// <summary>
        /// The parameter is named address but takes a constituent code.
        /// </summary>
        void Remove(IConstituentCode address);
        IConstituentCode this[int index] { get; }
    }
}
