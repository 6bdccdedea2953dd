/*
 * Enumerable, indexable list of majors or minors; Add takes no argument and returns the new entry,
 * and Count is a method.
 */
using System;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IEducationMajorsMinors : IEnumerable<IEducationMajorMinor>
    {
        IEducationMajorMinor Add();
        void Remove(IEducationMajorMinor major);
        IEducationMajorMinor this[int index] { get; }
        Int32 Count();
    }
}
