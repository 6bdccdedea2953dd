/*
 * Implemented by any object that owns a phone collection, IRecord among them.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IPhonesParent
    {
        IPhones Phones { get; }
    }
}
