/*
 * A code string on a constituent, with nullable start and end dates.
 */
using System;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IConstituentCode
    {
        string Id { get; }
        string Code { get; set; }
        DateTime? DateFrom { get; set; }
        DateTime? DateTo { get; set; }
    }
}
