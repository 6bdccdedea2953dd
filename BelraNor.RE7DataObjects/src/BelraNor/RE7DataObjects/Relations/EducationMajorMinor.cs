/*
 * Wraps one education major or minor record held in the base class with its session context.
 * Description is read from the record by field index and written through the base class's setter
 * for the major/minor code table.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects.Relations
{
    public class EducationMajorMinor :
        DataObjectBase,
        IEducationMajorMinor
    {
        // internal Constructor
        //---------------------------------------------------------------------
        // Constituents.DataObject		= An IBBDataObject (CDataObject)
        //                           representing the CEducationMajor or
        //                           CEducationMinor
        internal EducationMajorMinor(IBBDataObject item, IBBSessionContext sessionContext)
        {
            DataObject = item;
            SessionContext = sessionContext;
        }

        public string Description
        {
            get { return DataObject[(int)FieldConstant.Description]; }
            set { SetCodeTableFieldValue((int)FieldConstant.Description, value, SessionContext, ECodeTableNumbers.tbnumMajorMinor, true); }
        }

        enum FieldConstant
        {
            /// <summary>
            /// Field index of the description in the record, shared by the getter and the setter.
            /// </summary>
            Description = 3
        }
    }
}
