// Stand-in for the host CRM's constituent records (ConstitData): a record with its addresses (shared
// addresses, links), phones (tied to addresses or to the record, by version), constituent codes,
// education with majors and minors, individual relations (spouses) and organization relations with
// their address and phones. Created by ProgId through the session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using RE7Host;

namespace Eltelix.PIA.RE7.ConstitData
{
    [ProgId("ConstitData7.CRecord")]
    public class CRecord : HostObject, IBBPhonesParent
    {
        static readonly Field[] fields =
        {
            new Field(5, "CONSTITUENT_ID"), new Field(14, "ID", Kind.Int, "0"), new Field(15, "IMPORT_ID"),
            new Field(11, "FIRST_NAME"), new Field(22, "LAST_NAME"), new Field(36, "ORG_NAME"), new Field(30, "MIDDLE_NAME"),
            new Field(23, "MAIDEN_NAME"), new Field(34, "NICKNAME"), new Field(56, "TITLE_1", ECodeTableNumbers.tbnumTitles),
            new Field(53, "SUFFIX_1", ECodeTableNumbers.tbnumSuffixes), new Field(46, "RELIGION", ECodeTableNumbers.tbnumReligions),
            new Field(10, "ETHNICITY", ECodeTableNumbers.tbnumEthnicities), new Field(24, "MARITAL_STATUS", ECodeTableNumbers.tbnumMaritalStatus),
            new Field(4, "BIRTH_DATE", Kind.Date), new Field(64, "DECEASED", Kind.Bool), new Field(8, "DECEASED_DATE", Kind.Date),
            new Field(58, "IS_CONSTITUENT", Kind.Bool), new Field(87, "INTEGRATION_ID", Kind.Int), new Field(51, "SPOUSE_ID", Kind.Int),
            new Field(19, "KEY_INDICATOR"), new Field(48, "SEX"), new Field(112, "SEX"),
        };
        static readonly string[] genders = { "Other", "Male", "Female", "Unknown", "Non-binary" };

        Items addresses, phones, constituentCodes;

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "RECORDS"; } }

        /// <summary>
        /// Field 19 is the record type as a number (1 organization, 2 individual); 48 and 112 are the
        /// gender (112 as in the gender code table, which also knows non-binary).
        /// </summary>
        internal override object Read(Field field)
        {
            switch (field.Number)
            {
                case 19:
                    return (string)Get("KEY_INDICATOR") == "O" ? 1 : 2;
                case 48:
                case 112:
                    var sex = Get("SEX");
                    string gender = sex == null ? "" : genders[Convert.ToInt32(sex)];
                    return field.Number == 48 && (gender == "Other" || gender == "Non-binary") ? "Unknown" : gender;
            }
            return base.Read(field);
        }

        internal override void Write(Field field, object value)
        {
            switch (field.Number)
            {
                case 19:
                    Put("KEY_INDICATOR", Convert.ToInt32(value) == 1 ? "O" : "I");
                    return;
                case 48:
                case 112:
                    int sex = Array.FindIndex(genders, g => string.Equals(g, value as string, StringComparison.OrdinalIgnoreCase));
                    Put("SEX", string.IsNullOrEmpty(value as string) ? null : (object)(byte)(sex < 0 ? 3 : sex));
                    return;
            }
            base.Write(field, value);
        }

        public object Addresses
        {
            get
            {
                return addresses ?? (addresses = new Items(() => new CConstitAddress { Session = Session },
                    Store.Rows("SELECT * FROM CONSTIT_ADDRESS WHERE CONSTIT_ID = @p0 AND INDICATOR <> 1 ORDER BY SEQUENCE, ID", RowId)
                        .Select(r => new CConstitAddress { Session = Session }.Fill(r))));
            }
        }

        public IBBPhonesAPI Phones
        {
            get
            {
                return phones ?? (phones = new Items(() => new CPhone(false) { Session = Session },
                    Store.Rows("SELECT * FROM PHONES WHERE CONSTIT_ID = @p0 AND CONSTIT_RELATIONSHIPS_ID IS NULL AND PHONESID NOT IN (SELECT PHONESID FROM CONSTIT_ADDRESS_PHONES) ORDER BY SEQUENCE, PHONESID", RowId)
                        .Select(r => new CPhone(false) { Session = Session }.Fill(r))));
            }
        }

        public CConstituentCodes ConstituentCodes
        {
            get
            {
                return constituentCodes ?? (constituentCodes = new Items(() => new CConstituentCode { Session = Session },
                    Store.Rows("SELECT * FROM CONSTITUENT_CODES WHERE CONSTIT_ID = @p0 ORDER BY SEQUENCE, ID", RowId)
                        .Select(r => new CConstituentCode { Session = Session }.Fill(r))));
            }
        }

        public override void Load(int id)
        {
            base.Load(id);
            addresses = phones = constituentCodes = null;
        }

        public override void Save()
        {
            if (RowId == 0 && Get("KEY_INDICATOR") == null)
            {
                Put("KEY_INDICATOR", "I");
            }
            bool isNew = RowId == 0;
            base.Save();
            if (isNew && Get("CONSTITUENT_ID") == null)
            {
                Put("CONSTITUENT_ID", RowId.ToString());
                base.Save();
            }
            foreach (var items in new[] { addresses, phones, constituentCodes }.Where(i => i != null))
            {
                items.SaveFor(RowId);
            }
        }

        public override void Delete()
        {
            int id = RowId;
            foreach (var sql in new[]
            {
                "DELETE FROM CONSTIT_ADDRESS_PHONES WHERE CONSTITADDRESSID IN (SELECT ID FROM CONSTIT_ADDRESS WHERE CONSTIT_ID = @p0)",
                "DELETE FROM CONSTIT_ADDRESS WHERE CONSTIT_ID = @p0", "DELETE FROM PHONES WHERE CONSTIT_ID = @p0",
                "DELETE FROM CONSTITUENT_CODES WHERE CONSTIT_ID = @p0",
                "DELETE FROM EducationMajor WHERE PARENTID IN (SELECT ID FROM EDUCATION WHERE RECORD_ID = @p0)",
                "DELETE FROM EducationMinor WHERE PARENTID IN (SELECT ID FROM EDUCATION WHERE RECORD_ID = @p0)",
                "DELETE FROM EDUCATION WHERE RECORD_ID = @p0", "DELETE FROM CONSTIT_RELATIONSHIPS WHERE CONSTIT_ID = @p0 OR RELATION_ID = @p0",
                "UPDATE RECORDS SET SPOUSE_ID = NULL WHERE SPOUSE_ID = @p0", "DELETE FROM RECORDS WHERE ID = @p0",
                "DELETE FROM ADDRESS WHERE ID NOT IN (SELECT ADDRESS_ID FROM CONSTIT_ADDRESS WHERE ADDRESS_ID IS NOT NULL)",
            })
            {
                Store.Execute(sql, id);
            }
        }
    }

    /// <summary>
    /// A constituent's address: its CONSTIT_ADDRESS row and the ADDRESS row it points to, which other
    /// records may share ("A." columns).
    /// </summary>
    public class CConstitAddress : HostObject
    {
        static readonly Field[] fields =
        {
            new Field(6, "ID", Kind.Int), new Field(10, "SENDMAIL", Kind.Bool), new Field(14, "TYPE", ECodeTableNumbers.tbnumAddressTypes),
            new Field(16, "ADDRESS_ID", Kind.Int), new Field(17, "CONSTIT_ID", Kind.Int), new Field(22, "A.ADDRESS_BLOCK"),
            new Field(24, "A.CITY"), new Field(29, "A.STATE"), new Field(27, "A.POST_CODE"), new Field(25, "A.COUNTRY", ECodeTableNumbers.tbnumCountry),
            new Field(28, "A.REGION", ECodeTableNumbers.tbnumRegions), new Field(13, "SEQUENCE", Kind.Int), new Field(18, "INDICATOR"),
            new Field(15, "INDICATOR"),
        };
        static readonly string[] indicators = { "", "", "Preferred", "Business", "Alternate" };

        Items phones;

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "CONSTIT_ADDRESS"; } }
        internal override string ParentColumn { get { return "CONSTIT_ID"; } }

        public object Phones
        {
            get
            {
                return phones ?? (phones = new Items(() => new CPhone(true) { Session = Session },
                    Store.Rows("SELECT P.*, CAP.SEQUENCE AS \"CAP.SEQUENCE\" FROM CONSTIT_ADDRESS_PHONES CAP JOIN PHONES P ON P.PHONESID = CAP.PHONESID WHERE CAP.CONSTITADDRESSID = @p0 ORDER BY CAP.SEQUENCE, CAP.ID", RowId)
                        .Select(r => new CPhone(true) { Session = Session }.Fill(r))));
            }
        }

        public CAddressLinks Links
        {
            get { return new CAddressLinks(this); }
        }

        internal override HostObject Fill(Dictionary<string, object> row)
        {
            base.Fill(row);
            LoadAddress();
            return this;
        }

        void LoadAddress()
        {
            var address = Store.Row("SELECT * FROM ADDRESS WHERE ID = @p0", Get("ADDRESS_ID"));
            foreach (var column in (address ?? new Dictionary<string, object>()).Where(c => c.Key != "ID"))
            {
                Row["A." + column.Key] = column.Value;
            }
        }

        /// <summary>
        /// Field 18 is the indicator by name and 15 the preferred flag, both kept as the indicator
        /// number (2 preferred, 3 business, 4 alternate; 1 is an organization relation's address).
        /// Writing an existing address id shares that address.
        /// </summary>
        internal override object Read(Field field)
        {
            int indicator = Convert.ToInt32(Get("INDICATOR") ?? 4);
            switch (field.Number)
            {
                case 18:
                    return indicators[indicator];
                case 15:
                    return indicator == 2 ? "-1" : "0";
            }
            return base.Read(field);
        }

        internal override void Write(Field field, object value)
        {
            switch (field.Number)
            {
                case 18:
                    Put("INDICATOR", Math.Max(1, Array.IndexOf(indicators, value as string)));
                    return;
                case 15:
                    if (Convert.ToInt32(value) != 0)
                    {
                        Put("INDICATOR", 2);
                    }
                    else if (Convert.ToInt32(Get("INDICATOR") ?? 4) == 2)
                    {
                        Put("INDICATOR", 4);
                    }
                    return;
            }
            base.Write(field, value);
            if (field.Number == 16 && Get("ADDRESS_ID") != null)
            {
                LoadAddress();
            }
        }

        internal override void SaveFor(int parentId)
        {
            if (Get("INDICATOR") == null)
            {
                Put("INDICATOR", 4);
            }
            var address = Dirty.Where(c => c.StartsWith("A.")).ToDictionary(c => c.Substring(2), c => Row[c]);
            if (address.Count > 0 || Get("ADDRESS_ID") == null)
            {
                int addressId = Store.Save("ADDRESS", "ID", Convert.ToInt32(Get("ADDRESS_ID") ?? 0), address);
                if (!Equals(Get("ADDRESS_ID"), addressId))
                {
                    Put("ADDRESS_ID", addressId);
                }
                Dirty.RemoveWhere(c => c.StartsWith("A."));
            }
            bool preferred = Dirty.Contains("INDICATOR") && Convert.ToInt32(Get("INDICATOR")) == 2;
            base.SaveFor(parentId);
            if (preferred)
            {
                Store.Execute("UPDATE CONSTIT_ADDRESS SET INDICATOR = 4 WHERE CONSTIT_ID = @p0 AND INDICATOR = 2 AND ID <> @p1", parentId, RowId);
            }
            if (phones != null)
            {
                phones.SaveFor(RowId);
            }
        }

        public override void Delete()
        {
            Store.Execute("DELETE FROM PHONES WHERE PHONESID IN (SELECT PHONESID FROM CONSTIT_ADDRESS_PHONES WHERE CONSTITADDRESSID = @p0)", RowId);
            Store.Execute("DELETE FROM CONSTIT_ADDRESS_PHONES WHERE CONSTITADDRESSID = @p0", RowId);
            base.Delete();
            Store.Execute("DELETE FROM ADDRESS WHERE ID = @p0 AND ID NOT IN (SELECT ADDRESS_ID FROM CONSTIT_ADDRESS WHERE ADDRESS_ID IS NOT NULL)", Get("ADDRESS_ID"));
        }
    }

    public class CAddressLinks
    {
        readonly CConstitAddress address;

        internal CAddressLinks(CConstitAddress address)
        {
            this.address = address;
        }

        /// <summary>
        /// Gives the constituent address its own copy of the address it shares.
        /// </summary>
        public void BreakLink(object constitAddressId)
        {
            var store = address.Store;
            int copy = store.Save("ADDRESS", "ID", 0, store.Row("SELECT * FROM ADDRESS WHERE ID = (SELECT ADDRESS_ID FROM CONSTIT_ADDRESS WHERE ID = @p0)", constitAddressId)
                .Where(c => c.Key != "ID").ToDictionary(c => c.Key, c => c.Value));
            store.Execute("UPDATE CONSTIT_ADDRESS SET ADDRESS_ID = @p0 WHERE ID = @p1", copy, constitAddressId);
            if (address.RowId == Convert.ToInt32(constitAddressId))
            {
                address.Row["ADDRESS_ID"] = copy;
            }
        }
    }

    /// <summary>
    /// A phone: tied to an address (older versions, through CONSTIT_ADDRESS_PHONES) or to a record or
    /// an organization relation; the two kinds number their fields differently.
    /// </summary>
    public class CPhone : HostObject
    {
        static readonly Field[] tiedFields =
        {
            new Field(3, "CAP.SEQUENCE", Kind.Int), new Field(4, "PHONESID", Kind.Int), new Field(5, "IMPORT_ID"),
            new Field(6, "PHONETYPEID", ECodeTableNumbers.tbnumPhoneTypes), new Field(7, "NUM"), new Field(8, "SHARE_STATUS"),
            new Field(9, "CANNOT_BE_SHARED", Kind.Bool),
        };
        static readonly Field[] fields =
        {
            new Field(1, "PHONESID", Kind.Int), new Field(2, "PHONETYPEID", ECodeTableNumbers.tbnumPhoneTypes), new Field(3, "NUM"),
            new Field(4, "SHARE_STATUS"), new Field(5, "CANNOT_BE_SHARED", Kind.Bool), new Field(13, "INACTIVE", Kind.Bool),
            new Field(12, "SEQUENCE", Kind.Int), new Field(14, "IMPORT_ID"), new Field(16, "INDICATOR"),
        };

        readonly bool tied;

        internal CPhone(bool tied)
        {
            this.tied = tied;
        }

        internal override Field[] Fields { get { return tied ? tiedFields : fields; } }
        internal override string TableName { get { return "PHONES"; } }
        internal override string Key { get { return "PHONESID"; } }
        internal override string ParentColumn { get { return "CONSTIT_ID"; } }
        internal int RelationId { get; set; }

        internal override void SaveFor(int parentId)
        {
            if (!tied)
            {
                if (RelationId > 0 && !Equals(Get("CONSTIT_RELATIONSHIPS_ID"), RelationId))
                {
                    Put("CONSTIT_RELATIONSHIPS_ID", RelationId);
                }
                base.SaveFor(parentId);
                return;
            }
            bool isNew = RowId == 0;
            Save();
            if (isNew)
            {
                Store.Execute("INSERT INTO CONSTIT_ADDRESS_PHONES (CONSTITADDRESSID, PHONESID, SEQUENCE) VALUES (@p0, @p1, @p2)", parentId, RowId, Get("CAP.SEQUENCE"));
            }
            else if (Dirty.Contains("CAP.SEQUENCE"))
            {
                Store.Execute("UPDATE CONSTIT_ADDRESS_PHONES SET SEQUENCE = @p0 WHERE PHONESID = @p1", Get("CAP.SEQUENCE"), RowId);
            }
            Dirty.Clear();
        }

        public override void Delete()
        {
            Store.Execute("DELETE FROM CONSTIT_ADDRESS_PHONES WHERE PHONESID = @p0", RowId);
            base.Delete();
        }
    }

    public class CConstituentCode : HostObject
    {
        static readonly Field[] fields =
        {
            new Field(1, "CODE", ECodeTableNumbers.tbnumConstituencies), new Field(3, "DATE_FROM", Kind.Date), new Field(4, "DATE_TO", Kind.Date),
            new Field(5, "ID", Kind.Int), new Field(6, "IMPORT_ID"), new Field(7, "SEQUENCE", Kind.Int),
        };

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "CONSTITUENT_CODES"; } }
        internal override string ParentColumn { get { return "CONSTIT_ID"; } }
    }

    /// <summary>
    /// The relations of one record, as the host's views list them.
    /// </summary>
    public abstract class RelationView<T> : IEnumerable where T : HostObject, new()
    {
        List<T> items = new List<T>();
        protected abstract string Sql { get; }

        /// <summary>
        /// This stub ignores the filter, the where clause and readOnly, so every row its query
        /// finds is loaded; the host's views apply these arguments to narrow or lock what they
        /// list.
        /// </summary>
        public void Init(ref IBBSessionContext sessionContext, int constituentId, object filter, string where, bool readOnly)
        {
            var session = SessionContext.Of(sessionContext);
            items = session.Store.Rows(Sql, constituentId).Select(r => (T)new T { Session = session }.Fill(r)).ToList();
        }

        /// <summary>
        /// CloseDown does nothing in this stub, whereas the host's objects release what they hold
        /// here.
        /// </summary>
        public void CloseDown()
        {
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    [ProgId("ConstitData7.CEducations2")]
    public class CEducations2 : RelationView<CEducation2>, _CEducations2
    {
        protected override string Sql { get { return "SELECT * FROM EDUCATION WHERE RECORD_ID = @p0 ORDER BY SEQUENCE, ID"; } }

        public void Init(ref IBBSessionContext sessionContext, int constituentId, TopViewFilter_Education2 filter, string where, bool readOnly)
        {
            base.Init(ref sessionContext, constituentId, filter, where, readOnly);
        }
    }

    [ProgId("ConstitData7.CIndividuals2")]
    public class CIndividuals2 : RelationView<CIndividual2>, _CIndividuals2
    {
        protected override string Sql { get { return "SELECT CR.* FROM CONSTIT_RELATIONSHIPS CR JOIN RECORDS R ON R.ID = CR.RELATION_ID WHERE CR.CONSTIT_ID = @p0 AND R.KEY_INDICATOR = 'I' ORDER BY CR.SEQUENCE, CR.ID"; } }

        public void Init(ref IBBSessionContext sessionContext, int constituentId, TopViewFilter_Individual2 filter, string where, bool readOnly)
        {
            base.Init(ref sessionContext, constituentId, filter, where, readOnly);
        }
    }

    [ProgId("ConstitData7.COrganizations2")]
    public class COrganizations2 : RelationView<COrganization2>, _COrganizations2
    {
        protected override string Sql { get { return "SELECT CR.* FROM CONSTIT_RELATIONSHIPS CR JOIN RECORDS R ON R.ID = CR.RELATION_ID WHERE CR.CONSTIT_ID = @p0 AND R.KEY_INDICATOR = 'O' ORDER BY CR.SEQUENCE, CR.ID"; } }

        public void Init(ref IBBSessionContext sessionContext, int constituentId, TopViewFilter_Organization2 filter, string where, bool readOnly)
        {
            base.Init(ref sessionContext, constituentId, filter, where, readOnly);
        }
    }

    [ProgId("ConstitData7.CEducation2")]
    public class CEducation2 : HostObject
    {
        static readonly Field[] fields =
        {
            new Field(13, "ID", Kind.Int), new Field(17, "RECORD_ID", Kind.Int), new Field(2, "PRIMARY_ALUMNI", Kind.Bool),
            new Field(18, "SCHOOL_ID", ECodeTableNumbers.tbnumSchools), new Field(21, "STATUS", ECodeTableNumbers.tbnumEducationStatus),
            new Field(10, "DEGREE", ECodeTableNumbers.tbnumDegrees), new Field(4, "CLASS_OF", Kind.Int), new Field(6, "DATE_ENTERED", Kind.Date),
            new Field(7, "DATE_GRADUATED", Kind.Date), new Field(9, "DATE_LEFT", Kind.Date), new Field(14, "IMPORT_ID"),
            new Field(38, "INTEGRATION_ID", Kind.Int), new Field(20, "SEQUENCE", Kind.Int),
        };

        Items majors, minors;

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "EDUCATION"; } }

        public CEducationMajors Majors { get { return majors ?? (majors = Subjects("EducationMajor")); } }

        public CEducationMinors Minors { get { return minors ?? (minors = Subjects("EducationMinor")); } }

        Items Subjects(string table)
        {
            return new Items(() => new CMajorMinor(table) { Session = Session },
                Store.Rows(string.Format("SELECT * FROM {0} WHERE PARENTID = @p0 ORDER BY SEQUENCE, ID", table), RowId)
                    .Select(r => new CMajorMinor(table) { Session = Session }.Fill(r)));
        }

        public override void Save()
        {
            base.Save();
            foreach (var items in new[] { majors, minors }.Where(i => i != null))
            {
                items.SaveFor(RowId);
            }
        }

        public override void Delete()
        {
            Store.Execute("DELETE FROM EducationMajor WHERE PARENTID = @p0", RowId);
            Store.Execute("DELETE FROM EducationMinor WHERE PARENTID = @p0", RowId);
            base.Delete();
        }
    }

    public class CMajorMinor : HostObject
    {
        static readonly Field[] fields = { new Field(3, "TABLEENTRIESID", ECodeTableNumbers.tbnumMajorMinor) };
        readonly string table;

        internal CMajorMinor(string table)
        {
            this.table = table;
        }

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return table; } }
        internal override string ParentColumn { get { return "PARENTID"; } }
    }

    /// <summary>
    /// A relation between two individuals. A spouse relation is shared: the host keeps its
    /// reciprocal on the other record in step, and the spouse link of both records.
    /// </summary>
    [ProgId("ConstitData7.CIndividual2")]
    public class CIndividual2 : HostObject
    {
        static readonly Field[] fields =
        {
            new Field(6, "ID", Kind.Int), new Field(2, "CONSTIT_ID", Kind.Int), new Field(13, "RELATION_ID", Kind.Int, "0"),
            new Field(12, "RELATION_CODE", ECodeTableNumbers.tbnumRelationships), new Field(11, "RECIP_RELATION_CODE", ECodeTableNumbers.tbnumRelationships),
            new Field(14, "SEQUENCE", Kind.Int), new Field(16, "IS_SPOUSE", Kind.Bool), new Field(17, "IS_HEADOFHOUSEHOLD", Kind.Bool),
            new Field(71, "CONSTIT_ADDRESS_ID", Kind.Int), new Field(59, "FIRST_NAME"), new Field(61, "LAST_NAME"),
            new Field(20, "SOFT_CREDIT", Kind.Bool),
        };

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "CONSTIT_RELATIONSHIPS"; } }

        internal override object Read(Field field)
        {
            if (field.Number == 59 || field.Number == 61)
            {
                return Store.Scalar(string.Format("SELECT {0} FROM RECORDS WHERE ID = @p0", field.Column), Get("RELATION_ID")) ?? "";
            }
            return base.Read(field);
        }

        public override void Save()
        {
            base.Save();
            if (Convert.ToInt32(Get("IS_SPOUSE") ?? 0) == 0)
            {
                return;
            }
            var reciprocal = new Dictionary<string, object>
            {
                { "CONSTIT_ID", Get("RELATION_ID") }, { "RELATION_ID", Get("CONSTIT_ID") }, { "RELATION_CODE", Get("RECIP_RELATION_CODE") },
                { "RECIP_RELATION_CODE", Get("RELATION_CODE") }, { "IS_SPOUSE", -1 }, { "RECIPROCAL_ID", RowId },
            };
            int reciprocalId = Store.Save(TableName, Key, Convert.ToInt32(Store.Scalar("SELECT RECIPROCAL_ID FROM CONSTIT_RELATIONSHIPS WHERE ID = @p0", RowId) ?? 0), reciprocal);
            Store.Execute("UPDATE CONSTIT_RELATIONSHIPS SET RECIPROCAL_ID = @p0 WHERE ID = @p1", reciprocalId, RowId);
            Store.Execute("UPDATE RECORDS SET SPOUSE_ID = @p1 WHERE ID = @p0; UPDATE RECORDS SET SPOUSE_ID = @p0 WHERE ID = @p1", Get("CONSTIT_ID"), Get("RELATION_ID"));
        }

        public override void Delete()
        {
            Store.Execute("UPDATE RECORDS SET SPOUSE_ID = NULL WHERE (ID = @p0 AND SPOUSE_ID = @p1) OR (ID = @p1 AND SPOUSE_ID = @p0)", Get("CONSTIT_ID"), Get("RELATION_ID"));
            Store.Execute("DELETE FROM CONSTIT_RELATIONSHIPS WHERE ID = @p0 OR RECIPROCAL_ID = @p0", RowId);
        }
    }

    /// <summary>
    /// A relation to an organization. An organization named but not found becomes a new,
    /// non-constituent organization record on save.
    /// </summary>
    [ProgId("ConstitData7.COrganization2")]
    public class COrganization2 : HostObject, IBBPhonesParent
    {
        static readonly Field[] fields =
        {
            new Field(6, "ID", Kind.Int), new Field(2, "CONSTIT_ID", Kind.Int), new Field(16, "INDUSTRY", ECodeTableNumbers.tbnumIndustries),
            new Field(18, "POSITION"), new Field(19, "PROFESSION", ECodeTableNumbers.tbnumProfessions), new Field(7, "IMPORT_ID"),
            new Field(23, "IS_EMPLOYEE", Kind.Bool), new Field(24, "IS_PRIMARY", Kind.Bool), new Field(58, "R.ORG_NAME"),
            new Field(13, "RELATION_ID", Kind.Int, "0"), new Field(29, "DATE_FROM", Kind.Date), new Field(30, "DATE_TO", Kind.Date),
            new Field(14, "SEQUENCE", Kind.Int),
        };

        CConstitAddress address;
        Items phones;

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "CONSTIT_RELATIONSHIPS"; } }

        internal override object Read(Field field)
        {
            if (field.Number == 58 && Get("RELATION_ID") != null)
            {
                return Store.Scalar("SELECT ORG_NAME FROM RECORDS WHERE ID = @p0", Get("RELATION_ID")) ?? "";
            }
            return base.Read(field);
        }

        public IBBDataObject Address
        {
            get
            {
                if (address == null)
                {
                    address = new CConstitAddress { Session = Session };
                    var row = Store.Row("SELECT * FROM CONSTIT_ADDRESS WHERE ID = @p0", Get("CONSTIT_ADDRESS_ID"));
                    if (row != null)
                    {
                        address.Fill(row);
                    }
                    else
                    {
                        address.Put("INDICATOR", 1);
                    }
                }
                return address;
            }
        }

        public IBBPhonesAPI Phones
        {
            get
            {
                return phones ?? (phones = new Items(() => new CPhone(false) { Session = Session, RelationId = RowId },
                    Store.Rows("SELECT * FROM PHONES WHERE CONSTIT_RELATIONSHIPS_ID = @p0 ORDER BY SEQUENCE, PHONESID", RowId)
                        .Select(r => new CPhone(false) { Session = Session, RelationId = RowId }.Fill(r))));
            }
        }

        public override void Save()
        {
            var name = Get("R.ORG_NAME") as string;
            if (Get("RELATION_ID") == null && !string.IsNullOrEmpty(name))
            {
                int organization = Store.Save("RECORDS", "ID", 0, new Dictionary<string, object> { { "KEY_INDICATOR", "O" }, { "ORG_NAME", name }, { "IS_CONSTITUENT", 0 } });
                Store.Execute("UPDATE RECORDS SET IMPORT_ID = @p1, CONSTITUENT_ID = @p0 WHERE ID = @p0", organization, "RECORDS-" + organization);
                Put("RELATION_ID", organization);
            }
            int owner = Convert.ToInt32(Get("CONSTIT_ID"));
            if (address != null && (address.RowId > 0 || address.Dirty.Any(c => c.StartsWith("A."))))
            {
                address.SaveFor(owner);
                if (!Equals(Get("CONSTIT_ADDRESS_ID"), address.RowId))
                {
                    Put("CONSTIT_ADDRESS_ID", address.RowId);
                }
            }
            base.Save();
            if (phones != null)
            {
                phones.List.ForEach(p => ((CPhone)p).RelationId = RowId);
                phones.SaveFor(owner);
            }
        }

        public override void Delete()
        {
            Store.Execute("DELETE FROM PHONES WHERE CONSTIT_RELATIONSHIPS_ID = @p0", RowId);
            Store.Execute("DELETE FROM CONSTIT_ADDRESS WHERE ID = @p0 AND INDICATOR = 1", Get("CONSTIT_ADDRESS_ID"));
            base.Delete();
        }
    }
}
