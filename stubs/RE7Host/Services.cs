// Stand-in for the host CRM's services: code tables and their entries, general information, user
// options and bypass contexts, fuzzy-date formatting, named locks, system business rules, the text
// streams that hold plug-in settings, and the dialogs the host would show (plain stand-ins that show
// nothing: the constituent search returns the record its caller set on the shell host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using RE7Host;

namespace Eltelix.PIA.RE7.RELibB
{
    [ProgId("RELibB7.CCodeTablesServer")]
    public class CCodeTablesServer : _CCodeTablesServer
    {
        SessionContext session;

        public void Init(ref IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public void CloseDown()
        {
        }

        /// <summary>
        /// Row 0 holds the entry ids, row 1 the descriptions. Like the host's array, it has one
        /// column more than there are entries.
        /// </summary>
        public dynamic CodeTableGetDataArray(ECodeTableNumbers table, bool useShort, ref bool activeOnly)
        {
            var rows = session.Store.Rows(string.Format("SELECT TABLEENTRIESID, {0} AS D FROM TABLEENTRIES WHERE CODETABLESID = @p0 AND {0} IS NOT NULL AND (@p1 = 0 OR ACTIVE <> 0) ORDER BY SEQUENCE, TABLEENTRIESID",
                useShort ? "SHORTDESCRIPTION" : "LONGDESCRIPTION"), (int)table, activeOnly ? 1 : 0);
            var result = new object[2, rows.Count + 1];
            for (int i = 0; i < rows.Count; i++)
            {
                result[0, i] = rows[i]["TABLEENTRIESID"];
                result[1, i] = rows[i]["D"];
            }
            return result;
        }

        public object StaticGetItemDataArray(EStaticTableNumbers table)
        {
            return session.Store.Rows("SELECT ITEMKEY FROM STATICENTRIES WHERE TABLENUMBER = @p0 ORDER BY ITEMKEY", (int)table).Select(r => (int)r["ITEMKEY"]).ToArray();
        }

        public string StaticTableTranslation(EStaticTableNumbers table, int entry)
        {
            return (string)session.Store.Scalar("SELECT DESCRIPTION FROM STATICENTRIES WHERE TABLENUMBER = @p0 AND ITEMKEY = @p1", (int)table, entry);
        }

        public bool TableHasShortDescription(ECodeTableNumbers table)
        {
            return ShortDescriptionLength(table) > 0;
        }

        public int ShortDescriptionLength(ECodeTableNumbers table)
        {
            return Convert.ToInt32(session.Store.Scalar("SELECT SHORTDESCRIPTIONLENGTH FROM CODETABLES WHERE CODETABLESID = @p0", (int)table) ?? 0);
        }

        /// <summary>
        /// A phone type without a system type counts as a telephone number.
        /// </summary>
        public void GetPhoneTypeAndFormat(string phoneType, ref EST_PhoneType systemType, ref EST_PhoneFormat format)
        {
            var type = session.Store.Scalar("SELECT PHONETYPE FROM TABLEENTRIES WHERE CODETABLESID = @p0 AND LONGDESCRIPTION = @p1", (int)ECodeTableNumbers.tbnumPhoneTypes, phoneType);
            systemType = type == null ? EST_PhoneType.staticentryPhoneTypeTelephoneNumber : (EST_PhoneType)(int)type;
        }
    }

    [ProgId("RELibB7.CTableEntry")]
    public class CTableEntry : HostObject
    {
        static readonly Field[] fields =
        {
            new Field(1, "TABLEENTRIESID", Kind.Int), new Field(6, "CODETABLESID", Kind.Int), new Field(8, "LONGDESCRIPTION"),
            new Field(12, "SHORTDESCRIPTION"), new Field(10, "PHONETYPE"),
        };

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "TABLEENTRIES"; } }
        internal override string Key { get { return "TABLEENTRIESID"; } }

        /// <summary>
        /// Field 10 takes the phone type's static description and keeps its key.
        /// </summary>
        internal override void Write(Field field, object value)
        {
            if (field.Number == 10)
            {
                Put("PHONETYPE", Store.Scalar("SELECT ITEMKEY FROM STATICENTRIES WHERE TABLENUMBER = @p0 AND DESCRIPTION = @p1", (int)EStaticTableNumbers.staticnumPhoneTypes, value));
                return;
            }
            base.Write(field, value);
        }

        public override void Save()
        {
            bool isNew = RowId == 0;
            base.Save();
            if (isNew && Convert.ToInt32(Get("CODETABLESID")) == (int)ECodeTableNumbers.tbnumCountry)
            {
                Store.Execute("INSERT INTO COUNTRY (TABLEENTRIESID) VALUES (@p0)", RowId);
            }
        }
    }

    [ProgId("RELibB7.CCountry")]
    public class CCountry : HostObject
    {
        static readonly Field[] fields = { new Field(1, "ID", Kind.Int) };

        internal override Field[] Fields { get { return fields; } }
        internal override string TableName { get { return "COUNTRY"; } }

        public override void Delete()
        {
            Store.Execute("DELETE FROM TABLEENTRIES WHERE TABLEENTRIESID = @p0", Get("TABLEENTRIESID"));
            base.Delete();
        }
    }

    [ProgId("RELibB7.CGenInfo")]
    public class CGenInfo
    {
        SessionContext session;
        Dictionary<int, string> values = new Dictionary<int, string>();

        public void Init(ref IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public void Load()
        {
            values = session.Store.Rows("SELECT FIELD, VALUE FROM GENINFO").ToDictionary(r => (int)r["FIELD"], r => (string)r["VALUE"]);
        }

        public string this[EGENINFOFields field]
        {
            get { string value; return values.TryGetValue((int)field, out value) ? value : ""; }
        }

        public void CloseDown()
        {
        }
    }

    [ProgId("RELibB7.CCommonCode")]
    public class CCommonCode
    {
        SessionContext session;

        public void Init(ref IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public string Users_GetUserPref(EUSERFields field)
        {
            return (string)session.Store.Scalar("SELECT VALUE FROM USERPREFS WHERE USER_ID = @p0 AND FIELD = @p1", session.UserId, (int)field) ?? "0";
        }

        /// <summary>
        /// A context of the same user and session for work that skips the given checks.
        /// </summary>
        public IBBSessionContext GetBypassContext(BYPASS_FLAG flags, string key)
        {
            return session.Bypass();
        }

        public void CloseDown()
        {
        }
    }
}

namespace Eltelix.PIA.RE7.RELibA
{
    [ProgId("RELibA7.CFieldFormater")]
    public class CFieldFormater : IBBFieldFormatter
    {
        public void Init(ref IBBSessionContext sessionContext)
        {
        }

        public string FormatSQLFuzzyDateForDisplay(string fuzzyDate)
        {
            return FuzzyDate.Display(fuzzyDate);
        }

        public void CloseDown()
        {
        }
    }

    /// <summary>
    /// Named locks held in the database, so another session sees them.
    /// </summary>
    [ProgId("RELibA7.CLockManager")]
    public class CLockManager
    {
        SessionContext session;

        public void Init(ref IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public bool CreateNamedLock(string name, bool exclusive, ref int handle, string information)
        {
            if (session.Store.Scalar("SELECT HANDLE FROM NAMEDLOCKS WHERE NAME = @p0", name) != null)
            {
                return false;
            }
            handle = session.Store.Save("NAMEDLOCKS", "HANDLE", 0, new Dictionary<string, object>
            {
                { "NAME", name }, { "SESSION_ID", session.SessionId }, { "USER_NAME", session.UserName }, { "MACHINE", Environment.MachineName },
            });
            return true;
        }

        /// <summary>
        /// Tells who holds the lock: the holder's user name as its storage path, its machine as its
        /// application path. Returns the handle, or 0 when nobody holds it.
        /// </summary>
        public int GetNextNamedLockInfo(string name, int previousHandle, ref string initialAppPath, ref string storagePath, ref int connectionLicenseId,
            ref string sessionId, ref int appObjectInstanceId, ref int userLicenseId, ref int stackTraceId)
        {
            var row = session.Store.Row("SELECT * FROM NAMEDLOCKS WHERE NAME = @p0 AND HANDLE > @p1 ORDER BY HANDLE", name, previousHandle);
            if (row == null)
            {
                return 0;
            }
            initialAppPath = (string)row["MACHINE"];
            storagePath = (string)row["USER_NAME"];
            sessionId = (string)row["SESSION_ID"];
            return (int)row["HANDLE"];
        }

        public void FreeNamedLock(int handle)
        {
            session.Store.Execute("DELETE FROM NAMEDLOCKS WHERE HANDLE = @p0", handle);
        }
    }
}

namespace Eltelix.PIA.RE7.ConfigData
{
    [ProgId("ConfigData7.CSystemBusinessRules")]
    public class CSystembusinessrules
    {
        SessionContext session;
        Dictionary<int, string> values = new Dictionary<int, string>();

        public void Init(IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public void Load()
        {
            values = session.Store.Rows("SELECT FIELD, VALUE FROM BUSINESSRULES").ToDictionary(r => (int)r["FIELD"], r => (string)r["VALUE"]);
        }

        public string this[ESystemBusinessRulesFields field]
        {
            get { string value; return values.TryGetValue((int)field, out value) ? value : ""; }
        }

        public void CloseDown()
        {
        }
    }
}

namespace Eltelix.PIA.RE7.REAPI
{
    /// <summary>
    /// Named text streams in the database.
    /// </summary>
    [Guid("6A9A2ED5-6C67-4F96-83F4-999ED204A70A")]
    public class CDBTextStreams
    {
        SessionContext session;

        public void Init(IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public bool Exists(string name)
        {
            return session.Store.Scalar("SELECT 1 FROM TEXTSTREAMS WHERE NAME = @p0", name) != null;
        }

        public CDBTextStream OpenStream(string name)
        {
            session.Store.Execute("INSERT OR IGNORE INTO TEXTSTREAMS (NAME, CONTENT) VALUES (@p0, '')", name);
            return new CDBTextStream(session.Store, name);
        }

        public void CloseDown()
        {
        }
    }

    public class CDBTextStream
    {
        readonly Store store;
        readonly string name;

        internal CDBTextStream(Store store, string name)
        {
            this.store = store;
            this.name = name;
        }

        public void Clear()
        {
            store.Execute("UPDATE TEXTSTREAMS SET CONTENT = '' WHERE NAME = @p0", name);
        }

        public void WriteText(string text)
        {
            store.Execute("UPDATE TEXTSTREAMS SET CONTENT = CONTENT || @p1 WHERE NAME = @p0", name, text);
        }

        public object ReadAllToStream()
        {
            return new TextStream((string)store.Scalar("SELECT CONTENT FROM TEXTSTREAMS WHERE NAME = @p0", name));
        }

        public void CloseDown()
        {
        }
    }

    /// <summary>
    /// ADODB's Stream over a stream's text.
    /// </summary>
    public class TextStream : ADODB.Stream
    {
        readonly string text;
        int position;

        internal TextStream(string text)
        {
            this.text = text ?? "";
        }

        /// <summary>
        /// Position here counts characters of the text, whereas ADODB's Stream counts bytes from
        /// the start of the stream.
        /// </summary>
        public int Position { set { position = value; } }

        /// <summary>
        /// A negative numChars throws in this stub, because Substring gets a negative length;
        /// ADODB's Stream reads the rest of the stream when given -1 (adReadAll).
        /// </summary>
        public string ReadText(int numChars)
        {
            string chunk = text.Substring(Math.Min(position, text.Length), Math.Min(numChars, Math.Max(0, text.Length - position)));
            position += chunk.Length;
            return chunk;
        }

        /// <summary>
        /// Close does nothing here, so the text can still be read; ADODB's Stream rejects reads
        /// once it is closed.
        /// </summary>
        public void Close()
        {
        }
    }
}

namespace RE7Host
{
    [ProgId("REQuex7.CSearchScreen")]
    public class CSearchScreen : IBBSearchScreen
    {
        SessionContext session;
        readonly Dictionary<bbSearchTypes, bool> allowAddNew = new Dictionary<bbSearchTypes, bool>();
        readonly Dictionary<string, object> customProperties = new Dictionary<string, object>();

        public void Init(ref IBBSessionContext sessionContext)
        {
            session = SessionContext.Of(sessionContext);
        }

        public bool this[bbSearchTypes searchType]
        {
            get { bool value; return allowAddNew.TryGetValue(searchType, out value) && value; }
            set { allowAddNew[searchType] = value; }
        }

        public int SelectedID { get; private set; }

        public bool AllowOpenAsList { get; set; }

        public void AddSearchType(bbSearchTypes searchType, ref object[] moreSearchTypes)
        {
        }

        public void ClearSearchTypes()
        {
        }

        public bool ShowSearchForm()
        {
            SelectedID = session.Host.SearchSelection;
            return SelectedID > 0;
        }

        public object get_CustomProperty(string name)
        {
            return customProperties[name];
        }

        public void set_CustomProperty(string name, object value)
        {
            customProperties[name] = value;
        }

        public dynamic CustomProperty { get { return customProperties; } }
    }

    [ProgId("ConstitUI7.CConstituentForm")]
    public class CConstituentForm : IBBUIForm
    {
        public void Init(ref IBBSessionContext sessionContext)
        {
        }

        public void set_DataObject(ref IBBDataObject dataObject)
        {
        }

        public object ShowForm(bool modal, ref object parentForm, bool readOnly, ref IBBMoveServer moveServer)
        {
            return null;
        }

        public void CloseDown()
        {
        }
    }

    [ProgId("ConfigAX7.CTableCleanUpForm")]
    public class CTableCleanUpForm
    {
        public ECodeTableNumbers TableNumber { get; set; }

        public void Init(object sessionContext)
        {
        }

        public void ShowForm(bool modal)
        {
        }

        public void CloseDown()
        {
        }
    }
}
