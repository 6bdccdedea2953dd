/*
 * Runs small lookups against the host database through host data sets, and reads and writes named
 * text streams kept under one plug-in folder. Each query makes a fresh data set with NewDataSet,
 * sets its select fields, where clause and @-parameters on the SQL builder, and then ReadRows
 * opens it, copies each row's leading fields into object arrays and closes it. Ids and FirstId
 * wrap the common one-column id lookup, giving an empty list or 0 when nothing matches. The stream
 * helpers hold change sets: ConvertHistoryToChangeSetIndex moves History into one stream per set
 * plus an index, and ClearChangeSets empties the per-set streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.REAPI;
using Eltelix.PIA.RE7.SuperData7_2;

namespace BelraNor.RE7DataObjects
{
    public static partial class SQLHelper
    {
        /// <summary>
        /// Root of every stream name used here; the History and ChangeSetIndex streams sit directly
        /// under it, and each change set sits under ChangeSet\ followed by its id.
        /// </summary>
        private const string StreamNameBase = @"\Eltelix\System\TorbeRaPlugin\";

        /// <summary>
        /// Gives the ids of individual records (KEY_INDICATOR 'I') whose last or first name equals
        /// the value exactly. Only the column is chosen in code; the name itself goes in as a
        /// parameter.
        /// </summary>
        static List<int> FindRecords(IBBSessionContext sessionContext, string name, bool byLastName)
        {
            var dataSet = NewDataSet(sessionContext, "FindRecords");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.ID", "");
            dataSet.SQLBuilder.Where = (byLastName ? "RECORDS.LAST_NAME" : "RECORDS.FIRST_NAME") + " = @name AND RECORDS.KEY_INDICATOR = 'I'";
            dataSet.SQLBuilder.AddParameter("@name", name);
            return ReadRows(dataSet, 1).Select(r => (int)r[0]).ToList();
        }

        /// <summary>
        /// Tells which of the birth date columns this database's RECORDS table has.
        /// </summary>
        static void GetRecordsBirthDateColumnsState(IBBSessionContext sessionContext, out bool hasColumn, out bool hasEncryptedColumn)
        {
            var dataSet = NewDataSet(sessionContext, "GetRecordsBirthDateColumnsState");
            // COL_LENGTH gives NULL for a column the table lacks, so each flag is true exactly
            // when its value came back non-null. Single throws unless the query returns exactly
            // one row.
            dataSet.SQLBuilder.AddOneSelectField("COL_LENGTH('RECORDS', 'BIRTH_DATE')", "");
            dataSet.SQLBuilder.AddOneSelectField("COL_LENGTH('RECORDS', 'BIRTH_DATE_ENCRYPTED')", "");
            var row = ReadRows(dataSet, 2).Single();
            hasColumn = row[0] != null;
            hasEncryptedColumn = row[1] != null;
        }

        /// <summary>
        /// Gives the first RADIX value, or null when the table has no rows. The cast expects the
        /// column to hold a string.
        /// </summary>
        public static string GetRadix(IBBSessionContext sessionContext)
        {
            var dataSet = NewDataSet(sessionContext, "GetRadix");
            dataSet.SQLBuilder.AddOneSelectField("RADIX.RADIX", "");
            return (string)ReadRows(dataSet, 1).Select(r => r[0]).FirstOrDefault();
        }

        public static int GetCountryIDFromTableEntriesID(IBBSessionContext sessionContext, int tableEntriesId)
        {
            // Gives 0 when no country row points at that table entry.
            return FirstId(sessionContext, "COUNTRY.ID", "COUNTRY.TABLEENTRIESID = @id", tableEntriesId);
        }

        /// <summary>
        /// The organization record of that name, or 0.
        /// </summary>
        public static int GetOrganizationFromName(IBBSessionContext sessionContext, string organizationName)
        {
            // FirstId always binds its value as @id, so the organization name goes in under that
            // parameter as well.
            return FirstId(sessionContext, "RECORDS.ID", "RECORDS.ORG_NAME = @id AND RECORDS.KEY_INDICATOR = 'O'", organizationName);
        }

        /// <summary>
        /// The record with that import ID, or 0.
        /// </summary>
        public static int GetRecordsIDFromImportID(IBBSessionContext sessionContext, string importId)
        {
            return FirstId(sessionContext, "RECORDS.ID", "RECORDS.IMPORT_ID = @id", importId);
        }

        public static bool DoesRelationshipExist(IBBSessionContext sessionContext, int relationshipId)
        {
            // A true result relies on stored ids being above 0, because FirstId gives 0 when no
            // row matches.
            return FirstId(sessionContext, "CONSTIT_RELATIONSHIPS.ID", "CONSTIT_RELATIONSHIPS.ID = @id", relationshipId) > 0;
        }

        public static bool DoesAddressExist(IBBSessionContext sessionContext, int addressId)
        {
            return FirstId(sessionContext, "ADDRESS.ID", "ADDRESS.ID = @id", addressId) > 0;
        }

        /// <summary>
        /// The records that share the address.
        /// </summary>
        public static List<int> GetRecordsHavingAddress(IBBSessionContext sessionContext, int addressId)
        {
            // Gives one id for each CONSTIT_ADDRESS row that points at the address, so a record
            // linked to it twice is listed twice.
            return Ids(sessionContext, "CONSTIT_ADDRESS.CONSTIT_ID", "CONSTIT_ADDRESS.ADDRESS_ID = @id", addressId);
        }

        /// <summary>
        /// The relationships that use the constituent address as their address.
        /// </summary>
        public static int[] GetRelationshipsHavingAddress(IBBSessionContext sessionContext, int constitAddressId)
        {
            return Ids(sessionContext, "CONSTIT_RELATIONSHIPS.ID", "CONSTIT_RELATIONSHIPS.CONSTIT_ADDRESS_ID = @id", constitAddressId).ToArray();
        }

        public static bool IsConstituent(IBBSessionContext sessionContext, string importId)
        {
            var dataSet = NewDataSet(sessionContext, "IsConstituent");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.IS_CONSTITUENT", "");
            dataSet.SQLBuilder.Where = "RECORDS.IMPORT_ID = @importId";
            dataSet.SQLBuilder.AddParameter("@importId", importId);
            // Gives true only when some record with that import ID has IS_CONSTITUENT equal to -1.
            // A null or any other value counts as false, and an unknown import ID gives false.
            return ReadRows(dataSet, 1).Any(r => r[0] != null && (int)r[0] == -1);
        }

        /// <summary>
        /// Every record with an import ID, keyed by it.
        /// </summary>
        public static Dictionary<string, RecordConstituency> GetRecordConstituencyStatuses(IBBSessionContext sessionContext)
        {
            var dataSet = NewDataSet(sessionContext, "GetRecordConstituencyStatuses");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.IMPORT_ID", "");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.ID", "");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.IS_CONSTITUENT", "");
            dataSet.SQLBuilder.Where = "RECORDS.IMPORT_ID IS NOT NULL";
            // The where clause keeps null keys out of the dictionary. ToDictionary throws
            // ArgumentException if two records share an import ID. IS_CONSTITUENT is read the same
            // way as in IsConstituent.
            return ReadRows(dataSet, 3).ToDictionary(r => (string)r[0],
                r => new RecordConstituency { ID = (int)r[1], IsConstituent = r[2] != null && (int)r[2] == -1 });
        }

        /// <summary>
        /// The last name of an existing record is written through the record itself, on its own.
        /// </summary>
        public static void UpdateLastName(IBBSessionContext sessionContext, int recordId, string lastName)
        {
            // The record is opened by id as a host top object. The finally block runs CloseDown
            // and releases the COM reference even when setting the field or Save throws.
            IBBTopObject record = DataObjectBase.CreateTopObject(sessionContext, "ConstitData7.CRecord", recordId);
            try
            {
                record[(int)Record.FieldConstant.LastName] = lastName;
                record.Save();
            }
            finally
            {
                record.CloseDown();
                ComObject.Release(record);
            }
        }

        /// <summary>
        /// Empties every saved change set stream.
        /// </summary>
        public static void ClearChangeSets(IBBSessionContext sessionContext)
        {
            // The streams are emptied by writing empty text, not removed, so their names stay in
            // TEXTSTREAMS. The LIKE pattern is the base path, then ChangeSet\, then %, which
            // matches every stream named under that folder.
            var dataSet = NewDataSet(sessionContext, "ClearChangeSets");
            dataSet.SQLBuilder.AddOneSelectField("TEXTSTREAMS.NAME", "");
            dataSet.SQLBuilder.Where = "TEXTSTREAMS.NAME LIKE @name";
            dataSet.SQLBuilder.AddParameter("@name", StreamNameBase + @"ChangeSet\%");
            foreach (var row in ReadRows(dataSet, 1))
            {
                WriteStream(sessionContext, (string)row[0], "");
            }
        }

        /// <summary>
        /// Moves the change sets of the History stream, which older versions kept, into streams of
        /// their own (ChangeSet\id) listed in ChangeSetIndex, and empties History.
        /// </summary>
        public static void ConvertHistoryToChangeSetIndex(IBBSessionContext sessionContext)
        {
            // Nothing is converted when History is missing (ReadStream gives null) or empty.
            // Because History is emptied at the end, a second call finds nothing to do.
            var history = ReadStream(sessionContext, StreamNameBase + "History");
            if (string.IsNullOrEmpty(history))
            {
                return;
            }
            var index = ReadStream(sessionContext, StreamNameBase + "ChangeSetIndex");
            // An existing index is extended; when none exists, the index starts from the template
            // in the resources.
            var changeSetIndex = string.IsNullOrEmpty(index) ? XElement.Parse(Properties.Resources.ConvertHistoryToChangeSetIndex) : XElement.Parse(index);
            // Only the ChangeSet elements under PreviousChangeSets are moved. Each one gets a new
            // GUID, which names its stream and is its ID in the index.
            foreach (var changeSet in XElement.Parse(history).Elements("PreviousChangeSets").Elements("ChangeSet"))
            {
                var id = Guid.NewGuid();
                var updates = changeSet.Elements("Changes").Elements("Update").ToList();
                WriteStream(sessionContext, StreamNameBase + @"ChangeSet\" + id, changeSet.ToString(SaveOptions.DisableFormatting));
                // AddFirst puts each converted set ahead of the existing entries, so the converted
                // sets end up in the reverse of their History order. ChangeDate is the latest D of
                // the set's updates. A set with no updates, or with no D elements, gets the
                // current time, because Max over an empty or all-null sequence gives null.
                // ChangeCount is the number of Update elements.
                changeSetIndex.AddFirst(new XElement("ChangeSet", new XAttribute("ID", id),
                    new XAttribute("ChangeDate", updates.Select(u => (DateTime?)u.Element("D")).Max() ?? DateTime.Now), new XAttribute("ChangeCount", updates.Count)));
            }
            // The index is written before History is emptied. History's contents are therefore
            // cleared only after the index that names their new streams has been stored.
            WriteStream(sessionContext, StreamNameBase + "ChangeSetIndex", changeSetIndex.ToString(SaveOptions.DisableFormatting));
            WriteStream(sessionContext, StreamNameBase + "History", "");
        }

        static CDataSet NewDataSet(IBBSessionContext sessionContext, string name)
        {
            // The data set name is the caller's label between a prefix and a new GUID, for example
            // BelraNor.FindRecords. followed by a GUID, so it is unique on every call. The data
            // set is created through the DataSets collection of the CSuperData that the session
            // gives for LicenseKey.
            var guid = "BelraNor." + name + "." + Guid.NewGuid();
            return ((CSuperData)sessionContext[LicenseKey]).DataSets.Add("",
                sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);
        }

        /// <summary>
        /// Opens the data set and reads each row's first fieldCount select fields, in their order.
        /// </summary>
        static List<object[]> ReadRows(CDataSet dataSet, int fieldCount)
        {
            // Eof is checked before the do/while loop, so an empty result gives an empty list.
            // MoveNext2 returning false ends the loop after the last row.
            var rows = new List<object[]>();
            dataSet.OpenDataSet();
            if (!dataSet.Eof)
            {
                do
                {
                    var row = new object[fieldCount];
                    for (int i = 0; i < fieldCount; i++)
                    {
                        // Fields are read by position, so callers must add their select fields in
                        // the order in which they index the rows. Callers treat a null here as a
                        // NULL column.
                        row[i] = dataSet[i];
                    }
                    rows.Add(row);
                }
                while (dataSet.MoveNext2());
            }
            dataSet.closeDS();
            return rows;
        }

        static List<int> Ids(IBBSessionContext sessionContext, string field, string where, object id)
        {
            var dataSet = NewDataSet(sessionContext, "Ids");
            dataSet.SQLBuilder.AddOneSelectField(field, "");
            dataSet.SQLBuilder.Where = where;
            dataSet.SQLBuilder.AddParameter("@id", id);
            return ReadRows(dataSet, 1).Select(r => (int)r[0]).ToList();
        }

        static int FirstId(IBBSessionContext sessionContext, string field, string where, object id)
        {
            // FirstOrDefault gives 0 when nothing matches; callers read 0 as not found.
            return Ids(sessionContext, field, where, id).FirstOrDefault();
        }

        /// <summary>
        /// Gives null when no stream of that name exists; otherwise it gives the stream's whole
        /// text, which may be empty. streams.CloseDown in finally also runs on the early null
        /// return.
        /// </summary>
        static string ReadStream(IBBSessionContext sessionContext, string name)
        {
            var streams = new CDBTextStreams();
            try
            {
                streams.Init(sessionContext);
                if (!streams.Exists(name))
                {
                    return null;
                }
                var stream = streams.OpenStream(name);
                var text = (ADODB.Stream)stream.ReadAllToStream();
                // The stream is rewound before reading, and then read in chunks of 0x20000
                // characters (131072) until ReadText gives an empty string. For example, 300000
                // characters take three chunks and a fourth, empty read.
                text.Position = 0;
                string all = "", chunk;
                while (!string.IsNullOrEmpty(chunk = text.ReadText(0x20000)))
                {
                    all += chunk;
                }
                text.Close();
                stream.CloseDown();
                return all;
            }
            finally
            {
                streams.CloseDown();
            }
        }

        /// <summary>
        /// Clear runs before WriteText, so the new text replaces the old instead of being added to
        /// it. Callers empty a stream by passing an empty string.
        /// </summary>
        static void WriteStream(IBBSessionContext sessionContext, string name, string text)
        {
            var streams = new CDBTextStreams();
            try
            {
                streams.Init(sessionContext);
                var stream = streams.OpenStream(name);
                stream.Clear();
                stream.WriteText(text);
                stream.CloseDown();
            }
            finally
            {
                streams.CloseDown();
            }
        }
    }
}
