/*
 * Keeps in-memory caches of code table entries, mapping description text to entry ids, and adds or
 * deletes entries through COM business objects. Lookups match text with diacritics stripped, ends
 * trimmed and case ignored. Instances are built by the static GetCodeTableServer or
 * GetStaticCodeTableServer factories, which cache one loaded server per table number while
 * EnableCache is true. Load fills the long and short description dictionaries once at
 * construction. After that, Create and Delete keep the dictionaries in step with each database
 * change, and GetCodeTableDisplayValue chooses the long or short form from TableStorageMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibB;

namespace BelraNor.RE7DataObjects
{
    public class CodeTableServer
    {
        /// <summary>
        /// Field numbers used to index an entry's IBBDataObject when Create writes or reads a table
        /// entry.
        /// </summary>
        public enum FieldConstant
        {
            // ReSharper disable InconsistentNaming
            EntryId = 1,
            CodeTablesId = 6,
            LongDescription = 8,
            ShortDescription = 12,
            PhoneType = 10
        }

        /// <summary>
        /// Dictionary whose key lookups (indexer, ContainsKey, Remove by key, TryGetValue) scan
        /// every pair and match with TableEntriesEqual, so "Québec " finds "quebec". Add and the
        /// KeyValuePair members use the inner dictionary's exact string comparison instead.
        /// </summary>
        public class CodeTableDictionary : IDictionary<string, int>
        {
            public IEnumerator<KeyValuePair<string, int>> GetEnumerator()
            {
                return _dictionary.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public ICollection<string> Keys => _dictionary.Keys;

            public ICollection<int> Values => _dictionary.Values;

            public int this[string key]
            {
                get
                {
                    // A missed lookup yields the default pair, so the getter returns 0 instead of
                    // throwing.
                    var res = _dictionary.FirstOrDefault(r => TableEntriesEqual(r.Key, key));
                    return res.Value;
                }
                set
                {
                    // Updates the stored spelling when a loose match exists; otherwise adds the
                    // key exactly as given.
                    var rec = _dictionary.FirstOrDefault(r => TableEntriesEqual(r.Key, key));
                    // A default pair has a null key, which the inner Dictionary cannot hold, so
                    // equality with default reliably means nothing matched.
                    if (rec.Equals(default(KeyValuePair<string, int>)))
                        _dictionary[key] = value;
                    else
                        _dictionary[rec.Key] = value;
                }
            }

            public void Add(string key, int value)
            {
                // Exact-key add: it throws only on an identical string, so "Quebec" can be added
                // beside "Québec" even though ContainsKey would report it present.
                _dictionary.Add(key, value);
            }

            public bool ContainsKey(string key)
            {
                var rec = _dictionary.FirstOrDefault(r => TableEntriesEqual(r.Key, key));
                return (!rec.Equals(default(KeyValuePair<string, int>)));
            }

            public bool Remove(string key)
            {
                var rec = _dictionary.FirstOrDefault(r => TableEntriesEqual(r.Key, key));
                // Removes the stored key that matched, which can differ in case or accents from
                // the argument.
                return (!rec.Equals(default(KeyValuePair<string, int>)) && _dictionary.Remove(rec.Key));
            }

            public bool TryGetValue(string key, out int value)
            {
                var rec = _dictionary.FirstOrDefault(r => TableEntriesEqual(r.Key, key));
                if (rec.Equals(default(KeyValuePair<string, int>)))
                {
                    value = 0;
                    return false;
                }
                value = rec.Value;
                return true;
            }

            public int Count => _dictionary.Count;

            public bool IsReadOnly => ((ICollection<KeyValuePair<string, int>>)_dictionary).IsReadOnly;

            public void Add(KeyValuePair<string, int> item)
            {
                ((ICollection<KeyValuePair<string, int>>)_dictionary).Add(item);
            }

            public bool Remove(KeyValuePair<string, int> item)
            {
                return ((ICollection<KeyValuePair<string, int>>)_dictionary).Remove(item);
            }

            public void CopyTo(KeyValuePair<string, int>[] array, int arrayIndex)
            {
                ((ICollection<KeyValuePair<string, int>>)_dictionary).CopyTo(array, arrayIndex);
            }

            public void Clear()
            {
                ((ICollection<KeyValuePair<string, int>>)_dictionary).Clear();
            }

            public bool Contains(KeyValuePair<string, int> item)
            {
                return ((ICollection<KeyValuePair<string, int>>)_dictionary).Contains(item);
            }

            /// <summary>
            /// The backing store the wrapper members forward to.
            /// </summary>
            public Dictionary<string, int> _dictionary = new Dictionary<string, int>();
        };


        private CodeTableDictionary _longEntries;
        private CodeTableDictionary _shortEntries;
        private List<string> _phoneNumberTypes;

        /// <summary>
        /// Per-table caches of loaded servers, shared process-wide. A cached server keeps the
        /// session context it was first built with.
        /// </summary>
        private static Dictionary<ECodeTableNumbers, CodeTableServer> _servers =
            new Dictionary<ECodeTableNumbers, CodeTableServer>();

        private static Dictionary<EStaticTableNumbers, CodeTableServer> _staticServers =
            new Dictionary<EStaticTableNumbers, CodeTableServer>();

        /// <summary>
        /// When false, each factory call builds and loads a new server and nothing is cached, and
        /// the user option is re-read on every access.
        /// </summary>
        public static bool EnableCache = true;
        /// <summary>
        /// Static, so one fetched value serves every server until ClearCache resets it.
        /// </summary>
        private static bool? userOptionUseLongDescription;
        /// <summary>
        /// Memoized per instance by TableStorageMode on first read.
        /// </summary>
        private StorageMode? _tableStorageMode;

        public virtual CodeTableDictionary LongDescriptions => _longEntries;

        public virtual CodeTableDictionary ShortDescriptions => _shortEntries;

        public virtual List<string> PhoneNumberTypes => _phoneNumberTypes;

        /// <summary>
        /// Builds an instance without loading anything, so the dictionaries stay null unless a
        /// derived class overrides the virtual properties.
        /// </summary>
        protected CodeTableServer()
        {
            //nothing to see here
        }

        /// <summary>
        /// The table number must be set before Load, which reads it to choose between code table
        /// and static table loading.
        /// </summary>
        private CodeTableServer(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext)
        {
            TableNumber = tableNumber;
            SessionContext = sessionContext;
            Load();
        }

        private CodeTableServer(EStaticTableNumbers tableNumber, IBBSessionContext sessionContext)
        {
            StaticTableNumber = tableNumber;
            SessionContext = sessionContext;
            Load();
        }

        /// <summary>
        /// Drops every cached server and the stored user option, so the next factory call reloads
        /// from the database.
        /// </summary>
        public static void ClearCache()
        {
            _servers.Clear();
            _staticServers.Clear();
            userOptionUseLongDescription = null;
        }

        public static CodeTableServer GetCodeTableServer(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext)
        {
            CodeTableServer ctr = null;
            // With caching off the short-circuit skips the lookup and a new server is always
            // built.
            if (!EnableCache || !_servers.TryGetValue(tableNumber, out ctr))
            {
                ctr = new CodeTableServer(tableNumber, sessionContext);
                if (EnableCache)
                {
                    _servers.Add(tableNumber, ctr);
                }
            }

            return ctr;
        }

        public static CodeTableServer GetStaticCodeTableServer(EStaticTableNumbers tableNumber, IBBSessionContext sessionContext)
        {
            CodeTableServer ctr = null;
            if (!EnableCache || !_staticServers.TryGetValue(tableNumber, out ctr))
            {
                ctr = new CodeTableServer(tableNumber, sessionContext);
                if (EnableCache)
                {
                    _staticServers.Add(tableNumber, ctr);
                }
            }
            return ctr;
        }

        /// <summary>
        /// Values are matched against the ids in the static phone type table when Create sets an
        /// entry's phone type.
        /// </summary>
        public enum PhoneType
        {
            Phone = 1,
            Fax = 2,
            Email = 3,
            WebAddress = 4
        }


        public int Create(string value)
        {
            return Create(value, null);
        }

        /// <summary>
        /// Returns 0 for null or empty text, the existing id when the text already matches a long
        /// or short description loosely, and otherwise inserts a new entry and returns its id.
        /// </summary>
        public int Create(string value, PhoneType? phoneType)
        {
            var entryId = 0;
            if (!string.IsNullOrEmpty(value))
            {
                if (Exists(value))
                    entryId = GetEntryId(value);
                else
                {
                    IBBTopObject topObject = null;
                    try
                    {
                        // The topObject is released in the finally block even if Init, Save or
                        // parsing fails, and the local caches are changed only after Save returns.
                        topObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CTableEntry", 0, false);
                        topObject.Init(SessionContext);
                        var tableEntry = (IBBDataObject)topObject;

                        tableEntry[(int)FieldConstant.CodeTablesId] = TableNumber;

                        tableEntry[(int)FieldConstant.LongDescription] = value;

                        string shortValue = null;
                        // A length of 0 means Load found no short descriptions for this table, so
                        // none is generated.
                        if (ShortDescriptionLength > 0)
                        {
                            shortValue = GetUniqueShortDescription(value);
                            tableEntry[(int)FieldConstant.ShortDescription] = shortValue;
                        }

                        if (TableNumber == ECodeTableNumbers.tbnumPhoneTypes)
                        {
                            // Writes the long description of the static phone type whose id equals
                            // the enum value. Single throws if no entry, or more than one, has
                            // that id.
                            if (phoneType.HasValue)
                                tableEntry[(int)FieldConstant.PhoneType] =
                                    GetStaticCodeTableServer(EStaticTableNumbers.staticnumPhoneTypes, SessionContext)
                                        .LongDescriptions.Single(d => d.Value == (int)phoneType.Value).Key;
                            else
                                _phoneNumberTypes.Add(value);
                        }

                        topObject.Save();

                        // The id is read back only after Save, then cached under both descriptions
                        // so later Exists and GetEntryId calls find the new entry without a
                        // reload.
                        entryId = int.Parse((tableEntry[(int)FieldConstant.EntryId]));
                        _longEntries.Add(value, entryId);
                        if (ShortDescriptionLength > 0)
                            _shortEntries.Add(shortValue, entryId);
                    }
                    finally
                    {
                        if (topObject != null)
                        {
                            topObject.CloseDown();
                            Marshal.ReleaseComObject(topObject);
                        }
                    }
                }
            }

            return entryId;
        }

        /// <summary>
        /// Cuts the text to ShortDescriptionLength and trims it. If that clashes with an existing
        /// short entry, it overwrites the tail with a counter until the result is free. With length
        /// 5 and "Sunday" taken as "Sunda", the tries are "Sund1", "Sund2", and so on, and from idx
        /// 10 the base loses one more character, giving "Sun10".
        /// </summary>
        private string GetUniqueShortDescription(string value)
        {
            string adjValue = null;
            if (value.Length > ShortDescriptionLength)
                adjValue = value.Substring(0, ShortDescriptionLength).Trim();
            else
                adjValue = value;

            if (_shortEntries.ContainsKey(adjValue))
            {
                string test = null;
                int idx = 1;
                do
                {
                    // Number of decimal digits in idx: 9 gives floor(0.954 + 1) = 1 and 10 gives
                    // 2, so room is made for the whole counter.
                    int digits = (int)Math.Floor(Math.Log10(idx) + 1);
                    // Min keeps text shorter than the limit whole, so "Ab" with length 5 becomes
                    // "Ab1".
                    test = adjValue.Substring(0, Math.Min(adjValue.Length, ShortDescriptionLength - digits)) + idx;
                    ++idx;
                }
                while (_shortEntries.ContainsKey(test));
                adjValue = test;
            }

            return adjValue;
        }

        /// <summary>
        /// Tries long descriptions before short ones, both matched loosely, and throws
        /// KeyNotFoundException when neither matches.
        /// </summary>
        public int GetEntryId(string value)
        {
            int entryId;
            if (_longEntries.TryGetValue(value, out entryId) || _shortEntries.TryGetValue(value, out entryId))
                return entryId;

            throw new KeyNotFoundException("Entry does not exist in code table.");
        }

        public bool Exists(string value)
        {
            return _longEntries.ContainsKey(value) || _shortEntries.ContainsKey(value);
        }

        /// <summary>
        /// Does nothing for unknown text. Country entries are deleted through their CCountry
        /// record, whose id SQLHelper looks up from the entry id. Other tables delete the
        /// CTableEntry directly.
        /// </summary>
        public void Delete(string value)
        {
            if (Exists(value))
            {
                IBBTopObject CountryNoteTopObject = null;
                IBBTopObject CodeTableTopObject = null;
                try
                {
                    var entryId = GetEntryId(value);
                    switch (TableNumber)
                    {
                        case ECodeTableNumbers.tbnumCountry:
                            var id = SQLHelper.GetCountryIDFromTableEntriesID(SessionContext, entryId);
                            CountryNoteTopObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CCountry", id, false);
                            CountryNoteTopObject.Delete();
                            break;
                        default:
                            CodeTableTopObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CTableEntry", entryId, false);
                            CodeTableTopObject.Delete();
                            break;
                    }
                    // Removes the id from both caches so a later Exists call no longer finds the
                    // text under its other description.
                    DeleteEntryIdIfExists(_longEntries, entryId);
                    DeleteEntryIdIfExists(_shortEntries, entryId);
                }
                finally
                {
                    if (CountryNoteTopObject != null)
                    {
                        CountryNoteTopObject.CloseDown();
                        Marshal.ReleaseComObject(CountryNoteTopObject);
                    }
                    if (CodeTableTopObject != null)
                    {
                        CodeTableTopObject.CloseDown();
                        Marshal.ReleaseComObject(CodeTableTopObject);
                    }
                }
            }
        }

        private static void DeleteEntryIdIfExists(CodeTableDictionary entries, int entryId)
        {
            // ToList copies the matches first, so removing them does not change the collection
            // while it is being enumerated.
            var list = entries.Where(n => n.Value == entryId).ToList();
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    entries.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Replaces both dictionaries and the phone list with fresh ones and fills them from a
        /// CCodeTablesServer created in the session's apartment. Each object is released in the
        /// finally block.
        /// </summary>
        private void Load()
        {
            CCodeTablesServer tableServer = null;
            try
            {
                tableServer =
                    (CCodeTablesServer)
                        ((IBBCOMRoomate)SessionContext).CreateObjectInSameApartment("RELibB7.CCodeTablesServer");
                tableServer.Init(SessionContext);

                _longEntries = new CodeTableDictionary();
                _shortEntries = new CodeTableDictionary();
                _phoneNumberTypes = new List<string>();

                // Only one of the two table numbers is set per instance, the other staying 0, and
                // that decides which kind of table is read.
                if (TableNumber > 0)
                {
                    bool isPhoneNumberType = (TableNumber == ECodeTableNumbers.tbnumPhoneTypes);
                    // The returned array holds ids in row 0 and description text in row 1, with
                    // one column per entry.
                    object[,] longTable = tableServer.CodeTableGetDataArray(TableNumber, false, false);
                    for (int i = 0, j = longTable.GetUpperBound(1); i < j; i++)
                    {
                        string key = (string)longTable[1, i];
                        // When several rows match loosely, the first row's text and id are kept.
                        if (!_longEntries.ContainsKey(key))
                        {
                            var value = (int)longTable[0, i];
                            _longEntries.Add(key, value);
                            if (isPhoneNumberType)
                            {
                                EST_PhoneType phoneType = EST_PhoneType.staticentryPhoneTypeTelephoneNumber;
                                EST_PhoneFormat phoneFormat = EST_PhoneFormat.staticentryPhoneFormatNone;
                                tableServer.GetPhoneTypeAndFormat(key, ref phoneType, ref phoneFormat);
                                // Only telephone and fax types are put in PhoneNumberTypes, and
                                // the other phone types stay out of it.
                                if (phoneType == EST_PhoneType.staticentryPhoneTypeTelephoneNumber ||
                                    phoneType == EST_PhoneType.staticentryPhoneTypeFaxNumber)
                                    _phoneNumberTypes.Add(key);
                            }
                        }
                    }
                    if (tableServer.TableHasShortDescription(TableNumber))
                    {
                        object[,] shortTable = tableServer.CodeTableGetDataArray(TableNumber, true, false);
                        for (int i = 0, j = shortTable.GetUpperBound(1); i < j; i++)
                        {
                            var shortEntry = (string)shortTable[1, i];
                            if (!_shortEntries.ContainsKey(shortEntry))
                            {
                                var value = (int)shortTable[0, i];
                                _shortEntries.Add(shortEntry, value);
                            }
                        }
                        // ShortDescriptionLength is set only here, so tables without short
                        // descriptions keep 0.
                        ShortDescriptionLength = tableServer.ShortDescriptionLength(TableNumber);
                    }
                }
                else if (StaticTableNumber > 0)
                {
                    // Static tables store only ids, and each id is turned into its display text by
                    // StaticTableTranslation.
                    var items = (Array)tableServer.StaticGetItemDataArray(StaticTableNumber);
                    for (int i = items.GetLowerBound(0), j = items.GetUpperBound(0); i <= j; i++)
                    {
                        var value = (int)items.GetValue(i);
                        var key = tableServer.StaticTableTranslation(StaticTableNumber, value);
                        if (!_longEntries.ContainsKey(key))
                            _longEntries.Add(key, value);
                    }
                }
            }
            finally
            {
                if (tableServer != null)
                {
                    tableServer.CloseDown();
                    Marshal.ReleaseComObject(tableServer);
                }
            }
        }

        public ECodeTableNumbers TableNumber { get; private set; }

        public EStaticTableNumbers StaticTableNumber { get; private set; }

        private IBBSessionContext SessionContext { get; set; }

        public int ShortDescriptionLength { get; private set; }

        /// <summary>
        /// Fetched once and then shared by all servers, unless caching is off, in which case it is
        /// fetched on every read.
        /// </summary>
        public bool UserOptionUseLongDescription
        {
            get
            {
                if (!userOptionUseLongDescription.HasValue || !EnableCache)
                    userOptionUseLongDescription = GeneralInfo.GetUserOptionUseLongDescription(SessionContext);
                return userOptionUseLongDescription.Value;
            }
        }

        /// <summary>
        /// Drives the cleanup form through late-bound reflection calls: Init with the session,
        /// setting TableNumber, ShowForm, then CloseDown. The COM reference is released even if a
        /// call throws.
        /// </summary>
        public static void OpenTableEntryCleanup(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext)
        {
            object tableEntryCleanUp = null;
            try
            {
                tableEntryCleanUp = ((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment("ConfigAX7.CTableCleanUpForm");
                Type t = tableEntryCleanUp.GetType();
                t.InvokeMember("Init", BindingFlags.InvokeMethod, null, tableEntryCleanUp, new object[] { sessionContext });
                t.InvokeMember("TableNumber", BindingFlags.SetProperty, null, tableEntryCleanUp,
                    new object[] { tableNumber });
                t.InvokeMember("ShowForm", BindingFlags.InvokeMethod, null, tableEntryCleanUp, new object[] { true });
                t.InvokeMember("CloseDown", BindingFlags.InvokeMethod, null, tableEntryCleanUp, null);
            }
            finally
            {
                if (tableEntryCleanUp != null)
                {
                    Marshal.ReleaseComObject(tableEntryCleanUp);
                    tableEntryCleanUp = null;
                }
            }
        }

        /// <summary>
        /// Returns the stored long spelling for text that matches a long description loosely.
        /// Otherwise it goes from a short description to its id and then to the first long
        /// description with that id. Returns "" when neither matches, and null when a short entry
        /// has no long entry with the same id.
        /// </summary>
        public string GetLongDescription(string value)
        {
            string result = "";

            // A null Key in the result means FirstOrDefault found no match.
            var match = LongDescriptions.FirstOrDefault(r => TableEntriesEqual(r.Key, value));
            if (match.Key != null)
                result = match.Key;
            else if (ShortDescriptions.ContainsKey(value))
            {
                var key = ShortDescriptions[value];
                result = LongDescriptions.FirstOrDefault(e => e.Value == key).Key;
            }
            return result;
        }

        /// <summary>
        /// Mirror of GetLongDescription: a loose match on a short description is returned as
        /// stored, and otherwise the long description's id leads to the first short description
        /// with that id.
        /// </summary>
        public string GetShortDescription(string value)
        {
            string result = "";

            var match = ShortDescriptions.FirstOrDefault(r => TableEntriesEqual(r.Key, value));
            if (match.Key != null)
                result = match.Key;
            else if (LongDescriptions.ContainsKey(value))
            {
                var key = LongDescriptions[value];
                result = ShortDescriptions.FirstOrDefault(e => e.Value == key).Key;
            }
            return result;
        }

        //Rules:
        //  If the current codetable server is for States then return the short description.
        //  Else if the codetable has a short description length and the user option "Use long description" is turned off then return the short description
        //  Else return the long description.

        public enum StorageMode
        {
            StoreLongDescription = 1,
            StoreShortDescription = 2
        }

        /// <summary>
        /// Worked out on first access and then fixed for this instance, even if the user option
        /// changes later. A table with short descriptions and the option off gives
        /// StoreShortDescription.
        /// </summary>
        public StorageMode TableStorageMode
        {
            get
            {
                if (!_tableStorageMode.HasValue)
                {
                    if (TableNumber == ECodeTableNumbers.tbnumStates)
                        _tableStorageMode = StorageMode.StoreShortDescription;
                    else if (ShortDescriptionLength > 0 && !UserOptionUseLongDescription)
                        _tableStorageMode = StorageMode.StoreShortDescription;
                    else
                        _tableStorageMode = StorageMode.StoreLongDescription;
                }
                return _tableStorageMode.Value;
            }
        }

        /// <summary>
        /// Trims and normalizes the text, inserts it into the table if no entry matches, and
        /// returns the form the table stores. Whitespace-only input comes back as "".
        /// </summary>
        public string GetCodeTableDisplayValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            value = value.Trim();

            if (!string.IsNullOrEmpty(value))
            {
                value = FixUpCodeTableValue(value);

                // Unknown text is written to the database here, so a display lookup can add a new
                // entry.
                if (!Exists(value))
                    Create(value);

                switch (TableStorageMode)
                {
                    case StorageMode.StoreLongDescription:
                        value = GetLongDescription(value);
                        break;
                    case StorageMode.StoreShortDescription:
                        value = GetShortDescription(value);
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Without a session the text is returned unchanged: no lookup, normalization or insertion
        /// happens.
        /// </summary>
        public static string GetCodeTableDisplayValue(IBBSessionContext sessionContext, ECodeTableNumbers codetableId,
            string value)
        {
            if (sessionContext != null)
            {
                var ctServer = GetCodeTableServer(codetableId, sessionContext);
                return ctServer.GetCodeTableDisplayValue(value);
            }
            return value;
        }

        /// <summary>
        /// CRLF is replaced first so each pair becomes one space rather than two. The result is
        /// then cut to 60 characters and trimmed, which can make it shorter than 60. Null input
        /// throws a NullReferenceException.
        /// </summary>
        public static string FixUpCodeTableValue(string value)
        {
            value = value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            if (value.Length > 60)
            {
                value = value.Substring(0, 60).Trim();
            }
            return value;
        }

        public static string ReplaceDiacritics(string source)
        {
            if (String.IsNullOrEmpty(source))
                return source;

            StringBuilder result = new StringBuilder();
            // FormD splits accented letters into base letter plus combining mark. Dropping the
            // NonSpacingMark characters and recomposing turns "é" into "e".
            string normalized = source.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != UnicodeCategory.NonSpacingMark)
                    result.Append(c);
            }

            return result.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Treats null and "" as equal to each other and unequal to any non-empty text. Otherwise
        /// it compares with diacritics removed, ends trimmed, and ordinal case ignored, so "
        /// Québec" equals "QUEBEC".
        /// </summary>
        public static bool TableEntriesEqual(string entry1, string entry2)
        {
            if (String.IsNullOrEmpty(entry1) && String.IsNullOrEmpty(entry2))
                return true;
            if (String.IsNullOrEmpty(entry1) || String.IsNullOrEmpty(entry2))
                return false;

            return String.Equals(ReplaceDiacritics(entry1).Trim(), ReplaceDiacritics(entry2).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
