/*
 * One education major or minor, holding only its description text.
 */
using System;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IEducationMajorMinor
    {
        String Description { get; set; }
    }
}
