/*
 * Holds a flat, read-only style copy of one constituent record, with its child lists, for display.
 * Its static loaders pass to SQLHelper.LoadViewRecords, which fills the instances. LoadRecord is
 * the single-id case of LoadRecords.
 */
#region

using System.Collections.Generic;
using System.Linq;
using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects
{
    public class ViewRecord: IViewRecord
    {
        public ViewRecord()
        {
        }

        public static IViewRecord LoadRecord(Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sessionContext, int recordId, FieldFormatter fieldFormatter)
        {
            // Wraps the id in a one-element list and takes the first result, so an id that yields
            // no record returns null.
            return LoadRecords(sessionContext, new List<int> { recordId }, fieldFormatter).FirstOrDefault();
        }

        public static List<IViewRecord> LoadRecords(Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sessionContext, List<int> recordIds, FieldFormatter fieldFormatter)
        {
            // The formatter is passed on unchanged, and the caller keeps ownership of it and of
            // its disposal.
            return SQLHelper.LoadViewRecords(sessionContext, fieldFormatter, recordIds);
        }

        /// <summary>
        /// The constructor does not create the list properties, so they stay null until set.
        /// </summary>
        public List<IViewAddress> Addresses { get; set; }
        public List<IViewPhone> Phones { get; set; }
        public List<IViewEducationRelation> EducationRelations { get; set; }
        public List<IViewOrganizationRelation> OrganizationRelations { get; set; }
        public string LookupID { get; set; }
        public int ID { get; set; }
        public string ImportID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title1 { get; set; }
        public string MiddleName { get; set; }
        public string Suffix1 { get; set; }
        public string MaidenName { get; set; }
        public string NickName { get; set; }
        /// <summary>
        /// The birth date is held as text, not as a DateTime.
        /// </summary>
        public string DateOfBirth { get; set; }
        public Gender Gender { get; set; }
        public string Religion { get; set; }
        public string Ethnicity { get; set; }
        public string SpouseFirstName { get; set; }
        public string SpouseLastName { get; set; }
    }
}
