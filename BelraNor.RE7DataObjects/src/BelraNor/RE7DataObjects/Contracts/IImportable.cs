/*
 * Base contract that gives each importable object a read-only ImportID string.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IImportable
    {
        string ImportID { get; }
    }
}
