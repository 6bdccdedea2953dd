/*
 * Wraps one major or minor data object. The description is read straight from the object, and
 * writes go through the base class's code table setter for the major/minor table.
 */
#region

using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibB;
using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects.Relations
{
    public class EducationMajorMinor : DataObjectBase, IEducationMajorMinor
    {
        internal EducationMajorMinor(IBBDataObject item, IBBSessionContext sessionContext)
        {
            DataObject = item;
            SessionContext = sessionContext;
        }
        private enum FieldConstant
        {
            /// <summary>
            /// The enum value is used as the field index into DataObject for both get and set.
            /// </summary>
            Description = 3,
        }

        public string Description
        {
            get { return DataObject[(int) FieldConstant.Description]; }
            set { SetCodeTableFieldValue((int) FieldConstant.Description, value, SessionContext, ECodeTableNumbers.tbnumMajorMinor, true); }
        }
    }
}
