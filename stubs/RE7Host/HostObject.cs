// Stand-in for the host CRM's data objects: the field-numbered objects (IBBDataObject) and their 1-based
// collections, kept as rows of the stand-in database. Field values come back as the host's VARIANTs
// do: strings, "-1"/"0" for booleans, code-table descriptions for code-table fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConstitData;

namespace RE7Host
{
    internal enum Kind { Text, Int, Bool, Date, Code }

    internal sealed class Field
    {
        public readonly int Number;
        public readonly string Column;
        public readonly Kind Kind;
        public readonly ECodeTableNumbers Table;
        public readonly string Empty;

        public Field(int number, string column, Kind kind = Kind.Text, string empty = "")
        {
            Number = number;
            Column = column;
            Kind = kind;
            Empty = empty;
        }

        public Field(int number, string column, ECodeTableNumbers table) : this(number, column, Kind.Code)
        {
            Table = table;
        }
    }

    /// <summary>
    /// The host keeps dates as fuzzy dates, yyyyMMdd, with 00 for an unknown month or day.
    /// </summary>
    internal static class FuzzyDate
    {
        public static string From(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyyMMdd");
            }
            string s = value == null ? "" : value.ToString().Trim();
            DateTime date;
            if (s == "")
            {
                return null;
            }
            if (s.All(char.IsDigit) && (s.Length == 4 || s.Length == 6 || s.Length == 8))
            {
                return s.PadRight(8, '0');
            }
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            {
                return date.ToString("yyyyMMdd");
            }
            throw new COMException("Invalid date: " + s);
        }

        public static string Display(string fuzzy)
        {
            if (string.IsNullOrEmpty(fuzzy))
            {
                return "";
            }
            if (fuzzy.EndsWith("0000"))
            {
                return fuzzy.Substring(0, 4);
            }
            if (fuzzy.EndsWith("00"))
            {
                return fuzzy.Substring(4, 2) + "/" + fuzzy.Substring(0, 4);
            }
            return DateTime.ParseExact(fuzzy, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("d", CultureInfo.CurrentCulture);
        }
    }

    public abstract class HostObject : IBBTopObject, IBBTopLockable, IBBMetaField
    {
        internal SessionContext Session;
        internal readonly Dictionary<string, object> Row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal abstract Field[] Fields { get; }
        internal abstract string TableName { get; }
        internal virtual string Key { get { return "ID"; } }
        internal virtual string ParentColumn { get { return null; } }
        internal Store Store { get { return Session.Store; } }

        internal int RowId
        {
            get { object id; return Row.TryGetValue(Key, out id) && id != null ? Convert.ToInt32(id) : 0; }
        }

        public dynamic this[int field]
        {
            get { return Read(Find(field)); }
            set { Write(Find(field), (object)value); }
        }

        public IBBMetaField MetaField { get { return this; } }

        int IBBMetaField.this[int field] { get { return field == 27 ? 12 : 255; } }

        public bool get_ValidForObjectState(int field)
        {
            return true;
        }

        Field Find(int number)
        {
            var field = Fields.FirstOrDefault(f => f.Number == number);
            if (field == null)
            {
                throw new COMException(string.Format("{0} has no field {1}.", GetType().Name, number));
            }
            return field;
        }

        internal object Get(string column)
        {
            object value;
            Row.TryGetValue(column, out value);
            return value;
        }

        internal void Put(string column, object value)
        {
            Row[column] = value;
            Dirty.Add(column);
        }

        internal virtual object Read(Field field)
        {
            object value = Get(field.Column);
            switch (field.Kind)
            {
                case Kind.Bool:
                    return value != null && Convert.ToInt32(value) != 0 ? "-1" : "0";
                case Kind.Date:
                    return FuzzyDate.Display(value as string);
                case Kind.Code:
                    return value == null ? "" : Store.Scalar("SELECT LONGDESCRIPTION FROM TABLEENTRIES WHERE TABLEENTRIESID = @p0", value);
                case Kind.Int:
                    return value == null ? field.Empty : value.ToString();
                default:
                    return value as string ?? "";
            }
        }

        internal virtual void Write(Field field, object value)
        {
            string text = value == null ? null : Convert.ToString(value).Trim();
            object stored;
            switch (field.Kind)
            {
                case Kind.Bool:
                    stored = (value is bool ? (bool)value : Convert.ToInt32(value) != 0) ? -1 : 0;
                    break;
                case Kind.Date:
                    stored = FuzzyDate.From(value);
                    break;
                case Kind.Code:
                    stored = string.IsNullOrEmpty(text) ? null : (object)EntryId(field.Table, text);
                    break;
                case Kind.Int:
                    stored = string.IsNullOrEmpty(text) ? null : (object)(value is string ? int.Parse(text.TrimStart('\'')) : Convert.ToInt32(value));
                    break;
                default:
                    stored = text == null ? null : Convert.ToString(value);
                    break;
            }
            Put(field.Column, stored);
        }

        internal int EntryId(ECodeTableNumbers table, string description)
        {
            object id = Store.Scalar("SELECT TABLEENTRIESID FROM TABLEENTRIES WHERE CODETABLESID = @p0 AND (LONGDESCRIPTION = @p1 COLLATE NOCASE OR SHORTDESCRIPTION = @p1 COLLATE NOCASE)", (int)table, description);
            if (id == null)
            {
                throw new COMException(string.Format("'{0}' is not an entry of code table {1}.", description, (int)table));
            }
            return (int)id;
        }

        public void Init(ref IBBSessionContext sessionContext)
        {
            Session = SessionContext.Of(sessionContext);
        }

        public virtual void Load(int id)
        {
            var row = Store.Row(string.Format("SELECT * FROM {0} WHERE {1} = @p0", TableName, Key), id);
            if (row == null)
            {
                throw new COMException(string.Format("{0} {1} does not exist.", TableName, id));
            }
            Fill(row);
        }

        internal virtual HostObject Fill(Dictionary<string, object> row)
        {
            Row.Clear();
            Dirty.Clear();
            foreach (var column in row)
            {
                Row[column.Key] = column.Value;
            }
            return this;
        }

        public void LoadReadOnly(int id)
        {
            Load(id);
        }

        /// <summary>
        /// Writes the changed columns of this table (names without a "X." prefix), and gives new rows
        /// an import ID.
        /// </summary>
        public virtual void Save()
        {
            bool isNew = RowId == 0;
            var values = Dirty.Where(c => !c.Contains(".")).ToDictionary(c => c, c => Row[c]);
            Row[Key] = Store.Save(TableName, Key, RowId, values);
            Dirty.RemoveWhere(c => !c.Contains("."));
            if (isNew && Fields.Any(f => f.Column == "IMPORT_ID") && Get("IMPORT_ID") == null)
            {
                Row["IMPORT_ID"] = string.Format("{0}-{1}", TableName, RowId);
                Store.Execute(string.Format("UPDATE {0} SET IMPORT_ID = @p0 WHERE {1} = @p1", TableName, Key), Row["IMPORT_ID"], RowId);
            }
        }

        internal virtual void SaveFor(int parentId)
        {
            if (!Equals(Get(ParentColumn), parentId))
            {
                Put(ParentColumn, parentId);
            }
            Save();
        }

        public virtual void Delete()
        {
            Store.Execute(string.Format("DELETE FROM {0} WHERE {1} = @p0", TableName, Key), RowId);
        }

        public virtual void CloseDown()
        {
        }
    }

    /// <summary>
    /// A host collection: 1-based, the same item instance each time, changes written by its owner's Save.
    /// </summary>
    public sealed class Items : IBBConstitAddresses, IBBPhonesAPI, CConstituentCodes, CEducationMinors
    {
        readonly Func<HostObject> create;
        internal readonly List<HostObject> List;
        internal readonly List<HostObject> Removed = new List<HostObject>();

        internal Items(Func<HostObject> create, IEnumerable<HostObject> loaded)
        {
            this.create = create;
            List = loaded.ToList();
        }

        public object Add()
        {
            var item = create();
            List.Add(item);
            return item;
        }

        public object Item(object index)
        {
            return this[index];
        }

        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public IBBDataObject this[object index]
        {
            get
            {
                int i = Convert.ToInt32(index);
                if (i < 1 || i > List.Count)
                {
                    throw new IndexOutOfRangeException();
                }
                return List[i - 1];
            }
        }

        public void Remove(object item)
        {
            var hostObject = item as HostObject ?? (HostObject)this[item];
            if (List.Remove(hostObject) && hostObject.RowId > 0)
            {
                Removed.Add(hostObject);
            }
        }

        public int Count()
        {
            return List.Count;
        }

        int IBBUICollection.Count { get { return List.Count; } }

        IBBDataObject IBBConstitAddresses.Add()
        {
            return (IBBDataObject)Add();
        }

        IBBDataObject IBBConstitAddresses.Item(object index)
        {
            return this[index];
        }

        void IBBConstitAddresses.Remove(object item, bool removeAllLinks, bool deleteAddress)
        {
            Remove(item);
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }

        internal void SaveFor(int parentId)
        {
            foreach (var item in Removed)
            {
                item.Delete();
            }
            Removed.Clear();
            foreach (var item in List)
            {
                item.SaveFor(parentId);
            }
        }
    }
}
