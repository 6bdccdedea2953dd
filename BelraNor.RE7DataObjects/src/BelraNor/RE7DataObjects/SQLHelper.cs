/*
 * Loads display records for a set of constituent IDs through the session's CSuperData data sets
 * and builds them into view objects. LoadViewRecords runs first. It queries RECORDS with lookup
 * joins and creates one ViewRecord per row, keyed by ID, with empty address, phone, education and
 * organization lists. It then passes that dictionary to four loaders, each of which runs one query
 * filtered by the same IDs and appends child objects to the matching record. Every query follows
 * the same pattern: add a uniquely named data set, build the select fields, joins and WHERE, read
 * rows by column position, then close it. Schema checks and the long-description user option are
 * cached in static fields on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.SuperData7_2;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
    public static partial class SQLHelper
    {
        /// <summary>
        /// Null until the first LoadViewRecords call, which sets it to whether RECORDS has a
        /// BIRTH_DATE column. This decides both the select list and the column positions read in
        /// LoadDateOfBirth. Because the field is static, the answer from the first session is
        /// reused by every later call.
        /// </summary>
        static bool? _hasBirthDateColumn;
        /// <summary>
        /// Cached the same way as _hasBirthDateColumn, for the BIRTH_DATE_ENCRYPTED column. When
        /// both flags are true, the encrypted value sits one position after the plain one.
        /// </summary>
        static bool? _hasBirthDateEncryptedColumn;
        /// <summary>
        /// Holds the result of the user option read in GetUserOptionUseLongDescription; null means
        /// it has not been read yet.
        /// </summary>
        static bool? userOptionUseLongDescription;

        /// <summary>
        /// Key under which sessionContext holds the CSuperData object. Every loader casts the
        /// indexed value to CSuperData to reach its DataSets collection.
        /// </summary>
        private static string LicenseKey => new string(new[] { 'D', 'a', 't', 'e', 'S', 'e', 'r', 'i', 'a', 'l' });

        /// <summary>
        /// Both finders delegate to FindRecords, passing true for the last-name search and false
        /// for the first-name search.
        /// </summary>
        public static List<int> FindRecordsByLastName(IBBSessionContext sessionContext, string lastName) => FindRecords(sessionContext, lastName, true);
        public static List<int> FindRecordsByFirstName(IBBSessionContext sessionContext, string firstName) => FindRecords(sessionContext, firstName, false);

        /// <summary>
        /// Returns a view of each requested record found in the database and throws
        /// InvalidOperationException when none of the IDs match. IDs with no row are simply absent
        /// from the result. The child loaders run after the main data set is closed and rely on the
        /// dictionary holding each record's ID with non-null lists.
        /// </summary>
        public static List<IViewRecord> LoadViewRecords(IBBSessionContext sessionContext, FieldFormatter fieldFormatter, List<int> recordIds) {
            // The schema probe runs once. Both flags must be known before the select list is
            // built, because the birth date columns are appended after R.ID and their positions
            // depend on which of them exist.
            if (!_hasBirthDateColumn.HasValue || !_hasBirthDateEncryptedColumn.HasValue)
            {
                GetRecordsBirthDateColumnsState(sessionContext, out var hasColumn, out var hasEncryptedColumn);
                _hasBirthDateColumn = hasColumn;
                _hasBirthDateEncryptedColumn = hasEncryptedColumn;
            }

            var viewRecords = new Dictionary<int, IViewRecord>();
            // A fresh Guid gives each data set a distinct name, so repeated calls do not collide
            // in the DataSets collection.
            var guid = "BelraNor.LoadViewRecords." + Guid.NewGuid();
            var dataSet = ((CSuperData)(sessionContext[LicenseKey])).DataSets.Add("",
                sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);

            // Field order fixes the indexes read below: CONSTITUENT_ID is 0, R.ID is 14, and any
            // birth date columns start at 15. Reordering or inserting a field means updating every
            // dataSet[n] read in the loop and in LoadDateOfBirth.
            dataSet.SQLBuilder.AddOneSelectField("R.CONSTITUENT_ID", "");
            dataSet.SQLBuilder.AddOneSelectField("R.IMPORT_ID", "");
            dataSet.SQLBuilder.AddOneSelectField("R.FIRST_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("R.LAST_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("T.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("R.MIDDLE_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("S.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("R.MAIDEN_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("R.NICKNAME", "");
            dataSet.SQLBuilder.AddOneSelectField("R.SEX", "");
            dataSet.SQLBuilder.AddOneSelectField("REL.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("ETH.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("SP.FIRST_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("SP.LAST_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("R.ID", "");
            if (_hasBirthDateColumn.Value)
            {
                dataSet.SQLBuilder.AddOneSelectField("R.BIRTH_DATE", "");
            }
            if (_hasBirthDateEncryptedColumn.Value)
            {
                dataSet.SQLBuilder.AddOneSelectField("R.BIRTH_DATE_ENCRYPTED", "");
            }

            // Left joins to TABLEENTRIES turn the title, suffix, religion and ethnicity codes into
            // descriptions. Each join has its own alias so the same table can be joined several
            // times. A record with a missing code still returns a row, with a null description.
            dataSet.SQLBuilder.AddOneJoin(
                "RECORDS", "TITLE_1",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "R", "T",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "RECORDS", "SUFFIX_1",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "R", "S",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "RECORDS", "RELIGION",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "R", "REL",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "RECORDS", "ETHNICITY",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "R", "ETH",
                true, false);

            // The self-join through SPOUSE_ID reads the spouse's names from another RECORDS row.
            // As a left join, it keeps records that have no spouse.
            dataSet.SQLBuilder.AddOneJoin(
                "RECORDS", "SPOUSE_ID",
                "RECORDS", "ID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "R", "SP",
                true, false);

            // The integer IDs are joined with commas; for example, 12 and 40 become R.ID IN
            // (12,40).
            dataSet.SQLBuilder.Where = $"R.ID IN ({string.Join(",", recordIds)})";
            dataSet.OpenDataSet();

            // The do-while reads the current row before advancing, so this Eof check is what skips
            // an empty result. The loop ends when MoveNext2 returns false.
            if (!dataSet.Eof)
            {
                do
                {
                    var viewRecord = new ViewRecord
                    {
                        ID = dataSet[14],
                        LookupID = dataSet[0],
                        ImportID = dataSet[1],
                        FirstName = dataSet[2],
                        LastName = dataSet[3],
                        Title1 = dataSet[4],
                        MiddleName = dataSet[5],
                        Suffix1 = dataSet[6],
                        MaidenName = dataSet[7],
                        NickName = dataSet[8],
                    };
                    // Must run while the row is still current, because it reads columns 15 and 16
                    // from the same data set.
                    LoadDateOfBirth(sessionContext, dataSet, fieldFormatter, viewRecord);

                    // R.SEX is mapped onto Gender only when the stored number is a defined member;
                    // null or any other value becomes Gender.Unknown.
                    byte? gender = dataSet[9];
                    if (gender.HasValue && Enum.IsDefined(typeof(Gender), gender))
                    {
                        viewRecord.Gender = (Gender)gender.Value;
                    }
                    else
                    {
                        viewRecord.Gender = Gender.Unknown;
                    }
                    viewRecord.Religion = dataSet[10];
                    viewRecord.Ethnicity = dataSet[11];
                    viewRecord.SpouseFirstName = dataSet[12];
                    viewRecord.SpouseLastName = dataSet[13];
                    // Child lists start empty, so records with no addresses, phones, educations or
                    // organizations still expose empty lists. This also lets the loaders below
                    // append without null checks.
                    viewRecord.Addresses = new List<IViewAddress>();
                    viewRecord.Phones = new List<IViewPhone>();
                    viewRecord.EducationRelations = new List<IViewEducationRelation>();
                    viewRecord.OrganizationRelations = new List<IViewOrganizationRelation>();
                    // Keyed by R.ID, which is the value every child query filters on and reads
                    // back to find its parent record.
                    viewRecords.Add(viewRecord.ID, viewRecord);
                }
                while (dataSet.MoveNext2());
            }
            else
            {
                throw new InvalidOperationException("Records not found");
            }
            // The main data set is closed before the child loaders open their own.
            dataSet.closeDS();
            dataSet = null;

            // Each loader runs one query covering all records at once, not one query per record.
            LoadViewAddresses(sessionContext, viewRecords);
            LoadViewPhones(sessionContext, viewRecords);
            LoadViewEducations(sessionContext, viewRecords, fieldFormatter);
            LoadViewOrganizations(sessionContext, viewRecords);

            return viewRecords.Values.ToList();
        }

        /// <summary>
        /// Reads the birth date from whichever columns LoadViewRecords selected, preferring the
        /// encrypted value. With only BIRTH_DATE_ENCRYPTED present, column 15 holds it; with both
        /// present, 15 is plain and 16 is encrypted. DateOfBirth stays unset when both values are
        /// null or empty.
        /// </summary>
        static void LoadDateOfBirth(IBBSessionContext sessionContext, CDataSet dataSet, FieldFormatter fieldFormatter, ViewRecord viewRecord)
        {
            string birthDate = null;
            string encryptedBirthDate = null;
            if (_hasBirthDateColumn.Value)
            {
                birthDate = dataSet[15];
                if (_hasBirthDateEncryptedColumn.Value)
                {
                    encryptedBirthDate = dataSet[16];
                }
            }
            else if (_hasBirthDateEncryptedColumn.Value)
            {
                encryptedBirthDate = dataSet[15];
            }

            // A non-empty encrypted value wins over the plain column. It is decrypted with the
            // session and then formatted as a fuzzy date.
            if (!string.IsNullOrEmpty(encryptedBirthDate))
            {
                viewRecord.DateOfBirth = fieldFormatter.FormatFuzzyDate(Encryption.Decrypt(sessionContext, encryptedBirthDate));
            }
            else if (!string.IsNullOrEmpty(birthDate))
            {
                viewRecord.DateOfBirth = fieldFormatter.FormatFuzzyDate(birthDate);
            }
        }

        /// <summary>
        /// Appends each constituent's addresses, in CA.SEQUENCE order, to the Addresses list of the
        /// record whose ID is in CA.CONSTIT_ID (column 9).
        /// </summary>
        static void LoadViewAddresses(IBBSessionContext sessionContext, Dictionary<int, IViewRecord> viewRecords)
        {
            var guid = "BelraNor.LoadViewAddresses." + Guid.NewGuid();
            var dataSets = ((CSuperData)sessionContext[LicenseKey]).DataSets;
            var dataSet = dataSets.Add("",
                sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);

            dataSet.SQLBuilder.AddOneSelectField("TYPE.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("A.ADDRESS_BLOCK", "");
            dataSet.SQLBuilder.AddOneSelectField("A.CITY", "");
            dataSet.SQLBuilder.AddOneSelectField("A.STATE", "");
            dataSet.SQLBuilder.AddOneSelectField("A.POST_CODE", "");
            // Country uses the long or short description according to the cached user option;
            // either way it lands in column 5.
            if (GetUserOptionUseLongDescription(sessionContext))
            {
                dataSet.SQLBuilder.AddOneSelectField("COUNTRY.LONGDESCRIPTION", "");
            }
            else
            {
                dataSet.SQLBuilder.AddOneSelectField("COUNTRY.SHORTDESCRIPTION", "");
            }
            dataSet.SQLBuilder.AddOneSelectField("REGION.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("CA.INDICATOR", "");
            // ISNULL turns a missing relationship match into 0, so the IsBusiness test on column 8
            // can compare with > 0 without meeting a null.
            dataSet.SQLBuilder.AddOneSelectField("ISNULL(REL.CONSTIT_ADDRESS_ID, 0)", "");
            dataSet.SQLBuilder.AddOneSelectField("CA.CONSTIT_ID", "");

            // This is an inner join, so a CONSTIT_ADDRESS row with no ADDRESS row is dropped.
            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_ADDRESS", "ADDRESS_ID",
                "ADDRESS", "ID",
                sudBuildSQLJoinTypes.INNERJOIN, "CA", "A",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_ADDRESS", "TYPE",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "CA", "TYPE",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "ADDRESS", "COUNTRY",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "A", "COUNTRY",
                true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "ADDRESS", "REGION",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "A", "REGION",
                true, false);

            // The right-hand column string carries extra conditions. REL therefore matches only a
            // primary relationship (IS_PRIMARY = -1) of the same constituent that points at this
            // constituent address.
            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_ADDRESS", "ID",
                "CONSTIT_RELATIONSHIPS",
                "CONSTIT_ADDRESS_ID AND REL.IS_PRIMARY = -1 AND REL.CONSTIT_ID = CA.CONSTIT_ID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, "CA", "REL",
                true, false);

            // Addresses with indicator 1 or 7 are excluded.
            dataSet.SQLBuilder.Where =
                $"CA.INDICATOR NOT IN (1, 7) AND CA.CONSTIT_ID IN ({string.Join(",", viewRecords.Select(r => r.Key))})";
            dataSet.SQLBuilder.sOrderBy = "CA.SEQUENCE";

            dataSet.OpenDataSet();

            if (!dataSet.Eof)
            {
                do
                {
                    // Column 9 is CA.CONSTIT_ID. The WHERE limits it to the dictionary's keys, so
                    // this lookup finds a record.
                    var viewRecordKey = (int)dataSet[9];
                    var viewRecordAddresses = viewRecords[viewRecordKey].Addresses;
                    // Indicator 2 sets IsPrimary. IsBusiness is true for indicator 3, or for
                    // indicator 2 when column 8 holds a linked relationship ID above 0, because &&
                    // binds tighter than ||. For example, indicator 2 with REL ID 55 gives true,
                    // and indicator 2 with 0 gives false.
                    var viewAddress = new ViewAddress
                    {
                        Type = dataSet[0],
                        Block = dataSet[1],
                        City = dataSet[2],
                        State = dataSet[3],
                        Zipcode = dataSet[4],
                        Country = dataSet[5],
                        Region = dataSet[6],
                        IsPrimary = (int)dataSet[7] == 2,
                        IsBusiness = (int)dataSet[7] == 3 || (int)dataSet[7] == 2 && (int)dataSet[8] > 0,
                    };
                    viewRecordAddresses.Add(viewAddress);
                }
                while (dataSet.MoveNext2());
            }
            // This close runs even when no rows came back; unlike LoadViewRecords, an empty result
            // is not an error here.
            dataSet.closeDS();
            dataSet = null;
        }

        /// <summary>
        /// Appends phones to each record's Phones list, choosing one of two queries by whether
        /// phones are tied to addresses. Both queries put type, number, an inactive flag and the
        /// constituent ID in columns 0 to 3, so a single reading loop serves both.
        /// </summary>
        static void LoadViewPhones(IBBSessionContext sessionContext, Dictionary<int, IViewRecord> viewRecords)
        {
            var guid = "BelraNor.LoadViewPhones." + Guid.NewGuid();
            var superData = ((CSuperData)sessionContext[LicenseKey]);
            var dataSets = superData.DataSets;
            var recordsIds = string.Join(", ", viewRecords.Select(r => r.Key));
            var dataSet = dataSets.Add("", sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);
            // When phones are tied to addresses, only phones linked through CONSTIT_ADDRESS_PHONES
            // to addresses with indicator 2 are read, in link sequence order.
            if (GeneralInfo.GetPhonesTiedToAddresses(sessionContext))
            {
                dataSet.SQLBuilder.AddOneSelectField("TABLEENTRIES.LONGDESCRIPTION", "");
                dataSet.SQLBuilder.AddOneSelectField("PHONES.NUM", "");
                // Column 2 is the literal 0, so every phone read in this branch gets Inactive
                // false.
                dataSet.SQLBuilder.AddOneSelectField("0", "");
                dataSet.SQLBuilder.AddOneSelectField("CONSTIT_ADDRESS.CONSTIT_ID", "");
                // Passing Type.Missing for the aliases leaves them unset, so these joins use plain
                // table names. This matches the unqualified PHONES, TABLEENTRIES and
                // CONSTIT_ADDRESS in the select list and WHERE.
                dataSet.SQLBuilder.AddOneJoin(
                    "PHONES", "PHONESID",
                    "CONSTIT_ADDRESS_PHONES", "PHONESID",
                    sudBuildSQLJoinTypes.INNERJOIN, Type.Missing, Type.Missing,
                    true, false);
                dataSet.SQLBuilder.AddOneJoin(
                    "PHONES", "PHONETYPEID",
                    "TABLEENTRIES", "TABLEENTRIESID",
                    sudBuildSQLJoinTypes.INNERJOIN, Type.Missing, Type.Missing,
                    true, false);
                dataSet.SQLBuilder.AddOneJoin(
                    "CONSTIT_ADDRESS_PHONES", "CONSTITADDRESSID",
                    "CONSTIT_ADDRESS", "ID",
                    sudBuildSQLJoinTypes.INNERJOIN, Type.Missing, Type.Missing,
                    true, false);

                dataSet.SQLBuilder.Where =
                    $"CONSTIT_ADDRESS.CONSTIT_ID IN ({recordsIds}) and CONSTIT_ADDRESS.INDICATOR = 2";
                dataSet.SQLBuilder.sOrderBy = "CONSTIT_ADDRESS_PHONES.SEQUENCE";
            }
            else
            {
                dataSet.SQLBuilder.AddOneSelectField("TABLEENTRIES.LONGDESCRIPTION", "");
                dataSet.SQLBuilder.AddOneSelectField("PHONES.NUM", "");
                dataSet.SQLBuilder.AddOneSelectField("PHONES.INACTIVE", "");
                dataSet.SQLBuilder.AddOneSelectField("CONSTIT_ID", "");
                dataSet.SQLBuilder.AddOneJoin(
                    "PHONES", "PHONETYPEID",
                    "TABLEENTRIES", "TABLEENTRIESID",
                    sudBuildSQLJoinTypes.INNERJOIN, Type.Missing, Type.Missing,
                    true, false);

                // Otherwise phones are read from PHONES by CONSTIT_ID, keeping only those with no
                // relationship link. They are ordered by phone type, primary flag and sequence.
                dataSet.SQLBuilder.Where = $"CONSTIT_ID IN ({recordsIds}) AND CONSTIT_RELATIONSHIPS_ID IS NULL";
                dataSet.SQLBuilder.sOrderBy = "TABLEENTRIES.PHONETYPE,PHONES.IS_PRIMARY,PHONES.SEQUENCE";
            }

            dataSet.OpenDataSet();

            if (!dataSet.Eof)
            {
                do
                {
                    var viewRecordKey = (int)dataSet[3];
                    var viewRecordPhones = viewRecords[viewRecordKey].Phones;
                    // INACTIVE is compared with -1, so -1 means inactive and any other value means
                    // active.
                    var viewPhone = new ViewPhone
                    {
                        Type = dataSet[0],
                        Number = dataSet[1],
                        Inactive = (int)dataSet[2] == -1
                    };
                    viewRecordPhones.Add(viewPhone);
                }
                while (dataSet.MoveNext2());
            }
            dataSet.closeDS();
            dataSet = null;
        }

        /// <summary>
        /// Appends education entries to each record's EducationRelations list; EDUCATION.RECORD_ID
        /// in column 8 identifies the record.
        /// </summary>
        static void LoadViewEducations(IBBSessionContext sessionContext, Dictionary<int, IViewRecord> viewRecords, FieldFormatter fieldFormatter)
        {
            var guid = "BelraNor.LoadViewEducations." + Guid.NewGuid();
            var dataSets = ((CSuperData)(sessionContext[LicenseKey])).DataSets;
            var dataSet = dataSets.Add("",
                sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);

            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.ID", "");
            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.CLASS_OF", "");
            if (GetUserOptionUseLongDescription(sessionContext))
            {
                dataSet.SQLBuilder.AddOneSelectField("T1.LONGDESCRIPTION", "");
            }
            else
            {
                dataSet.SQLBuilder.AddOneSelectField("T1.SHORTDESCRIPTION", "");
            }

            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.DATE_ENTERED", "");
            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.DATE_GRADUATED", "");
            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.DATE_LEFT", "");
            dataSet.SQLBuilder.AddOneSelectField("T2.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("T3.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("EDUCATION.RECORD_ID", "");
            // Majors are concatenated in a correlated subquery. FOR XML PATH joins each
            // description prefixed with ', ', and STUFF then removes the first two characters. For
            // example, Biology and Chemistry become ', Biology, Chemistry' and then 'Biology,
            // Chemistry'; an education with no majors gives null. This is read as column 9.
            dataSet.SQLBuilder.AddOneSelectField(@"(select STUFF((select ', ' + te.LONGDESCRIPTION
    from dbo.EducationMajor em
        inner join dbo.TABLEENTRIES te on em.TABLEENTRIESID = te.TABLEENTRIESID
    where em.PARENTID = EDUCATION.ID
    order by em.SEQUENCE, te.LONGDESCRIPTION
    for xml path(''), type).value('.', 'VARCHAR(max)'), 1, 2, ''))", "MAJOR");
            // Minors use the same concatenation and are read as column 10.
            dataSet.SQLBuilder.AddOneSelectField(@"(select STUFF((select ', ' + te.LONGDESCRIPTION
    from dbo.EducationMinor em
        inner join dbo.TABLEENTRIES te on em.TABLEENTRIESID = te.TABLEENTRIESID
    where em.PARENTID = EDUCATION.ID
    order by em.SEQUENCE, te.LONGDESCRIPTION
    for xml path(''), type).value('.', 'VARCHAR(max)'), 1, 2, ''))", "MINOR");

            // Left joins keep educations whose school, degree or status code is missing, with null
            // descriptions.
            dataSet.SQLBuilder.AddOneJoin(
                "EDUCATION", "SCHOOL_ID",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, Type.Missing, "T1", true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "EDUCATION", "DEGREE",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, Type.Missing, "T2", true, false);

            dataSet.SQLBuilder.AddOneJoin(
                "EDUCATION", "STATUS",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, Type.Missing, "T3", true, false);

            dataSet.SQLBuilder.Where = $"EDUCATION.RECORD_ID IN ({string.Join(", ", viewRecords.Select(r => r.Key))})";

            dataSet.OpenDataSet();

            if (!dataSet.Eof)
            {
                do
                {
                    var viewRecordKey = (int)dataSet[8];
                    var viewRecord = viewRecords[viewRecordKey];
                    var viewRecordEductionRelation = new ViewEducationRelation
                    {
                        ID = dataSet[0],
                        School = dataSet[2],
                    };

                    // CLASS_OF may be null, so ClassOf is set only when a year is present,
                    // formatted through BusinessRules with the session.
                    int? classOf = dataSet[1];
                    if (classOf.HasValue)
                    {
                        viewRecordEductionRelation.ClassOf = BusinessRules.FormatClassOf(sessionContext, classOf.Value);
                    }

                    // The three date columns pass through FormatFuzzyDate exactly as read.
                    viewRecordEductionRelation.DateEntered = fieldFormatter.FormatFuzzyDate(dataSet[3]);
                    viewRecordEductionRelation.DateGraduated = fieldFormatter.FormatFuzzyDate(dataSet[4]);
                    viewRecordEductionRelation.DateLeft = fieldFormatter.FormatFuzzyDate(dataSet[5]);
                    viewRecordEductionRelation.Degree = dataSet[6];
                    viewRecordEductionRelation.Status = dataSet[7];
                    viewRecordEductionRelation.Major = dataSet[9];
                    viewRecordEductionRelation.Minor = dataSet[10];
                    viewRecord.EducationRelations.Add(viewRecordEductionRelation);
                }
                while (dataSet.MoveNext2());
            }
            dataSet.closeDS();
            dataSet = null;
        }

        /// <summary>
        /// Appends organization relationships to each record's OrganizationRelations list, keyed by
        /// CONSTIT_RELATIONSHIPS.CONSTIT_ID in column 5.
        /// </summary>
        static void LoadViewOrganizations(IBBSessionContext sessionContext, Dictionary<int, IViewRecord> viewRecords)
        {
            var guid = "BelraNor.LoadViewOrganizations." + Guid.NewGuid();
            var dataSets = ((CSuperData)(sessionContext[LicenseKey])).DataSets;
            var dataSet = dataSets.Add("",
                sudRecordsetFlags.AllowEditing | sudRecordsetFlags.OpenForReports, ref guid);

            dataSet.SQLBuilder.AddOneSelectField("CONSTIT_RELATIONSHIPS.POSITION", "");
            dataSet.SQLBuilder.AddOneSelectField("CONSTIT_RELATIONSHIPS.IS_PRIMARY", "");
            dataSet.SQLBuilder.AddOneSelectField("RECORDS.ORG_NAME", "");
            dataSet.SQLBuilder.AddOneSelectField("T1.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("T2.LONGDESCRIPTION", "");
            dataSet.SQLBuilder.AddOneSelectField("CONSTIT_RELATIONSHIPS.CONSTIT_ID", "");

            // The inner join to RECORDS on RELATION_ID gives the related record. The WHERE then
            // keeps the relationship only when that record's KEY_INDICATOR is 'O'.
            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_RELATIONSHIPS", "RELATION_ID",
                "RECORDS", "ID",
                sudBuildSQLJoinTypes.INNERJOIN, Type.Missing, Type.Missing, true, false);
            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_RELATIONSHIPS", "PROFESSION",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, Type.Missing, "T1", true, false);
            dataSet.SQLBuilder.AddOneJoin(
                "CONSTIT_RELATIONSHIPS", "INDUSTRY",
                "TABLEENTRIES", "TABLEENTRIESID",
                sudBuildSQLJoinTypes.LEFTINNERJOIN, Type.Missing, "T2", true, false);

            dataSet.SQLBuilder.Where =
                $"CONSTIT_RELATIONSHIPS.CONSTIT_ID IN ({string.Join(", ", viewRecords.Select(r => r.Key))}) AND RECORDS.KEY_INDICATOR = 'O'";

            dataSet.OpenDataSet();

            if (!dataSet.Eof)
            {
                do
                {
                    var viewRecordKey = (int)dataSet[5];
                    var viewRecordOrganizationRelations = viewRecords[viewRecordKey].OrganizationRelations;
                    // IS_PRIMARY is compared with -1, the same convention as the REL.IS_PRIMARY
                    // condition in LoadViewAddresses.
                    var viewOrganizationRelation = new ViewOrganizationRelation
                    {
                        Position = dataSet[0],
                        IsPrimary = (int)dataSet[1] == -1,
                        OrganizationName = dataSet[2],
                        Profession = dataSet[3],
                        Industry = dataSet[4]
                    };
                    viewRecordOrganizationRelations.Add(viewOrganizationRelation);
                }
                while (dataSet.MoveNext2());
            }
            dataSet.closeDS();
            dataSet = null;
        }

        /// <summary>
        /// Reads the user option on the first call only. Later calls return the cached value
        /// whatever session they pass.
        /// </summary>
        static bool GetUserOptionUseLongDescription(IBBSessionContext sessionContext)
        {
            if (!userOptionUseLongDescription.HasValue)
            {
                userOptionUseLongDescription = GeneralInfo.GetUserOptionUseLongDescription(sessionContext);
            }

            return userOptionUseLongDescription.Value;
        }
    }
}
