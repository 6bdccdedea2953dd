/*
 * Holds a record's display fields together with its address, phone, education and organization
 * relation lists. SQLHelper.LoadViewRecords fills these using a FieldFormatter. LoadRecord wraps
 * one ID in a list and goes through the same batch loader.
 */
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public class ViewRecord : IViewRecord
    {
        public ViewRecord() { }

        public static IViewRecord LoadRecord(IBBSessionContext sessionContext, int recordId,
            FieldFormatter fieldFormatter)
        {
            // FirstOrDefault yields null when the loader returns no record for the ID.
            return LoadRecords(sessionContext, new List<int> {recordId}, fieldFormatter).FirstOrDefault();
        }

        /// <summary>
        /// The ID list is passed straight to SQLHelper, so result order and any missing IDs depend
        /// on that loader.
        /// </summary>
        public static List<IViewRecord> LoadRecords(IBBSessionContext sessionContext, List<int> recordIds,
            FieldFormatter fieldFormatter)
        {
            return SQLHelper.LoadViewRecords(sessionContext, fieldFormatter, recordIds);
        }

        /// <summary>
        /// The constructor does not initialize the lists, so they stay null unless the loader or
        /// caller sets them.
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
        /// Kept as a string, not parsed into a date.
        /// </summary>
        public string DateOfBirth { get; set; }
        public Gender Gender { get; set; }
        public string Religion { get; set; }
        public string Ethnicity { get; set; }
        public string SpouseFirstName { get; set; }
        public string SpouseLastName { get; set; }
    }
}
