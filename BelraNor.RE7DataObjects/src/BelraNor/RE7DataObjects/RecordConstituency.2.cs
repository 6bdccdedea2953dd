#region

using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects
{
    ///<summary>
    ///  RecordConstituency is just used internally to describe a single person in a constituency group.
    ///</summary>
    public class RecordConstituency 
    {
        /// <summary>
        /// Plain data holder with no behaviour; values default to 0 and false.
        /// </summary>
        public int ID
        {
            get; set;
        }

        public bool IsConstituent
        {
            get; set;
        }
    }
}
