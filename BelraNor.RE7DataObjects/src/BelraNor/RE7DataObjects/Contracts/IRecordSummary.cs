/*
 * Read-only ID, gender and first name; IRecord redeclares these with setters.
 */
namespace BelraNor.RE7DataObjects.Contracts
{
    public interface IRecordSummary
    {
        int ID { get; }
        Gender Gender { get; }
        string FirstName { get; }
    }
}
