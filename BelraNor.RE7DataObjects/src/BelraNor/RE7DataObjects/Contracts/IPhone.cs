/*
 * A phone entry with type text, number, share status and inactive flag; CannotBeShared and Locked
 * are read-only.
 */
using System;

namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IPhone : IImportable
    {
        string Id { get; }
        string Type { get; set; }
        string Number { get; set; }
        PhoneShareStatus ShareStatus { get; set; }
        bool CannotBeShared { get; }
        bool Inactive { get; set; }
        int Sequence { get; set; }
        bool Locked { get; }
    }
}
