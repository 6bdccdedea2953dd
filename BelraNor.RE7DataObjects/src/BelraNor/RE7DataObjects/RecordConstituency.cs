
/*
 * Holds a record ID and whether that record is a constituent.
 */
namespace BelraNor.RE7DataObjects
{
    public class RecordConstituency
    {
        public int ID { get; set; }
        public bool IsConstituent { get; set; }
    }
}
