/*
 * Enumerable, indexable phone list that offers both Remove and ForceRemove for deleting entries.
 */
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IPhones : IEnumerable<IPhone>
    {
        IPhone Add();
        void Remove(IPhone phone);
        void ForceRemove(IPhone phone);
        IPhone this[int index] { get; }
    }
}
