/*
 * Contract for a collection of constituent codes that can be enumerated, indexed by position,
 * added to and removed from.
 */
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IConstituentCodes : IEnumerable<IConstituentCode>
    {
        IConstituentCode Add();
        void Remove(IConstituentCode constituentCode);
        IConstituentCode this[int index] { get; }
    }
}
