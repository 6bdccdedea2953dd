/*
 * Loads the entries of one code table, either an editable table or a static one, from a COM code
 * tables server and keeps them as description-to-id maps: one map for long descriptions and one
 * for short descriptions. One instance per table number is cached in static dictionaries. Callers
 * can look entries up, create them on demand and delete them. Lookups ignore case, accents and
 * surrounding spaces through TableEntriesEqual, which the nested dictionary applies by scanning
 * its entries one by one. GetCodeTableDisplayValue cleans a raw value, creates it if it is
 * missing, and returns its long or short description according to TableStorageMode. The caches and
 * the user option are static state shared by all instances, and ClearCache resets them.
 */
namespace BelraNor.RE7DataObjects {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Eltelix.PIA.RE7.BBInterfaces;
    using Eltelix.PIA.RE7.RELibB;
    using System.Reflection;

    public class CodeTableServer {

        /// <summary>
        /// Key lookups (indexer, ContainsKey, Remove(string), TryGetValue) walk the entries with
        /// TableEntriesEqual, so "cafe" finds a stored "Café " at O(n) cost. Add and the
        /// KeyValuePair members use the inner dictionary's exact key comparison instead. A miss is
        /// detected by comparing against the default pair (null key, 0); a stored entry never has a
        /// null key, so that test cannot confuse a real entry with a miss.
        /// </summary>
        public class CodeTableDictionary : IDictionary<string, int> {
            /// <summary>
            /// Public field; code that writes to it directly bypasses the accent- and
            /// case-insensitive matching.
            /// </summary>
            public Dictionary<string, int> _dictionary = new Dictionary<string, int>();

            public IEnumerator<KeyValuePair<string, int>> GetEnumerator() {
                return _dictionary.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }

            public ICollection<string> Keys {
                get {
                    return _dictionary.Keys;
                }
            }

            public ICollection<int> Values {
                get {
                    return _dictionary.Values;
                }
            }
            public int this[string key] {
                get {
                    // Returns 0 instead of throwing when no key matches. If several stored keys
                    // match, the first in enumeration order wins.
                    return _dictionary.FirstOrDefault(r => CodeTableServer.TableEntriesEqual(r.Key, key)).Value;
                }
                set {
                   // Reuses the stored spelling of a matching key, so setting "CAFE" updates
                   // "Café" rather than adding a second key.
                   var e = _dictionary.FirstOrDefault(r => CodeTableServer.TableEntriesEqual(r.Key, key));
                   if (e.Equals(default(KeyValuePair<string, int>)))
                   {
                      _dictionary[key] = value;
                   }
                   else
                   {
                      _dictionary[e.Key] = value;
                   }
                }
            }

            public void Add(string key, int value) {
                _dictionary.Add(key, value);
            }

            public bool ContainsKey(string key) {
                var entry = _dictionary.FirstOrDefault(r => CodeTableServer.TableEntriesEqual(r.Key, key));
                return !entry.Equals(default(KeyValuePair<string, int>));
            }

            public bool Remove(string key) {
                var entry = _dictionary.FirstOrDefault(r => CodeTableServer.TableEntriesEqual(r.Key, key));
                // Removes the stored key that matched, not the argument, and returns false when
                // nothing matched.
                return (!entry.Equals(default(KeyValuePair<string, int>))) && _dictionary.Remove(entry.Key);
            }

            public bool TryGetValue(string key, out int value) {
                var entry = _dictionary.FirstOrDefault(r => CodeTableServer.TableEntriesEqual(r.Key, key));
                if (entry.Equals(default(KeyValuePair<string, int>))) {
                    value = 0;
                    return false;
                }

                value = entry.Value;
                return true;
            }

            public int Count {
                get { return _dictionary.Count; }
            }

            public bool IsReadOnly {
                get { return ((ICollection<KeyValuePair<string,int>>)_dictionary).IsReadOnly; }
            }

            /// <summary>
            /// Unlike the string overloads, these pair members compare keys exactly.
            /// </summary>
            public void Add(KeyValuePair<string,int> item) {
                ((ICollection<KeyValuePair<string,int>>)_dictionary).Add(item);
            }

            public bool Remove(KeyValuePair<string,int> item) {
                return ((ICollection<KeyValuePair<string,int>>)_dictionary).Remove(item);
            }

            public void CopyTo(KeyValuePair<string,int>[] array, int arrayIndex) {
                ((ICollection<KeyValuePair<string,int>>)_dictionary).CopyTo(array, arrayIndex);
            }

            public void Clear() {
                ((ICollection<KeyValuePair<string,int>>)_dictionary).Clear();
            }

            public bool Contains(KeyValuePair<string,int> item) {
                return ((ICollection<KeyValuePair<string,int>>)_dictionary).Contains(item);
            }
        }

        /// <summary>
        /// Field indexes for the COM table entry object, written and read through its indexer in
        /// Create.
        /// </summary>
        public enum FieldConstant {
            EntryId = 1,
            CodeTablesId = 6,
            LongDescription = 8,
            ShortDescription = 12,
            PhoneType = 10,
        }

        /// <summary>
        /// Each value must equal exactly one item key of the static phone types table, because
        /// Create looks it up with Single, which throws otherwise.
        /// </summary>
        public enum PhoneType {
            Phone = 1,
            Fax = 2,
            Email = 3,
            WebAddress = 4,
        }

        public enum StorageMode {
            StoreLongDescription = 1,
            StoreShortDescription = 2,
        }

        /// <summary>
        /// The cache key is only the table number. A later call with another session context gets
        /// the instance built with the first session.
        /// </summary>
        static Dictionary<ECodeTableNumbers, CodeTableServer> _servers = new Dictionary<ECodeTableNumbers, CodeTableServer>();
        static Dictionary<EStaticTableNumbers, CodeTableServer> _staticServers = new Dictionary<EStaticTableNumbers, CodeTableServer>();
        /// <summary>
        /// When false, every Get call builds and loads a fresh instance, and
        /// UserOptionUseLongDescription is re-read on each access.
        /// </summary>
        public static bool EnableCache = true;

        CodeTableDictionary _longEntries;
        CodeTableDictionary _shortEntries;
        public virtual CodeTableDictionary LongDescriptions { get { return _longEntries; } }
        public virtual CodeTableDictionary ShortDescriptions { get { return _shortEntries; } }

        List<String> _phoneNumberTypes;
        public virtual List<String> PhoneNumberTypes { get { return _phoneNumberTypes; } }

        /// <summary>
        /// Load does not run here, so the fields stay null. The properties are virtual, but Exists,
        /// GetEntryId, Create and Delete read the fields directly.
        /// </summary>
        protected CodeTableServer() {
        }

        /// <summary>
        /// Properties are set before Load because Load reads them. StaticTableNumber keeps its
        /// default of 0, so Load takes the code table branch.
        /// </summary>
        CodeTableServer(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext) {
            TableNumber = tableNumber;
            SessionContext = sessionContext;
            Load();
        }

        /// <summary>
        /// TableNumber keeps its default of 0, which fails Load's "&gt; 0" test and sends it to the
        /// static branch.
        /// </summary>
        CodeTableServer(EStaticTableNumbers tableNumber, IBBSessionContext sessionContext) {
            StaticTableNumber = tableNumber;
            SessionContext = sessionContext;
            Load();
        }

        /// <summary>
        /// Instances already held by callers keep their loaded data and their own cached storage
        /// mode.
        /// </summary>
        public static void ClearCache() {
            _servers.Clear();
            _staticServers.Clear();
            userOptionUseLongDescription = null;
        }

        public static CodeTableServer GetCodeTableServer(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext) {
            CodeTableServer result = null;
            // The Add below cannot meet a duplicate key, because TryGetValue just missed.
            if (!EnableCache || !_servers.TryGetValue(tableNumber, out result)) {
                result = new CodeTableServer(tableNumber, sessionContext);
                if (EnableCache) {
                    _servers.Add(tableNumber, result);
                }
            }
            return result;
        }

        public static CodeTableServer GetStaticCodeTableServer(EStaticTableNumbers tableNumber, IBBSessionContext sessionContext) {
            CodeTableServer result = null;
            if (!EnableCache || !_staticServers.TryGetValue(tableNumber, out result)) {
                result = new CodeTableServer(tableNumber, sessionContext);
                if (EnableCache) {
                    _staticServers.Add(tableNumber, result);
                }
            }
            return result;
        }

        public int Create(string value) {
            return Create(value, null);
        }

        /// <summary>
        /// Returns 0 for null or empty input. Returns the existing id when the value matches a long
        /// or short description. Otherwise it saves a new COM table entry and records its id. The
        /// dictionaries are only updated after Save succeeds, and the COM object is closed and
        /// released even if a step throws.
        /// </summary>
        public int Create(string value, PhoneType? phoneType) {

            int result = 0;
            if (!string.IsNullOrEmpty(value)) {
                if (Exists(value)) {
                    result = GetEntryId(value);
                } else {
                    IBBTopObject topObject = null;
                    try {
                        topObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CTableEntry", 0, false);
                        IBBSessionContext sessionContext = SessionContext;
                        topObject.Init(ref sessionContext);
                        topObject[(int)FieldConstant.CodeTablesId] = TableNumber;
                        topObject[(int)FieldConstant.LongDescription] = value;
                        string shortDescription = null;
                        // ShortDescriptionLength stays 0 for tables without short descriptions, so
                        // those get no short description.
                        if (ShortDescriptionLength > 0) {
                            shortDescription = GetUniqueShortDescription(value);
                            topObject[(int)FieldConstant.ShortDescription] = shortDescription;
                        }
                        if (TableNumber == ECodeTableNumbers.tbnumPhoneTypes) {
                            if (phoneType != null) {
                                // Stores the static phone-type description whose item key equals
                                // the enum value.
                                topObject[(int)FieldConstant.PhoneType] = GetStaticCodeTableServer(EStaticTableNumbers.staticnumPhoneTypes, SessionContext).LongDescriptions
                                    .Single(d => d.Value == (int)phoneType.Value).Key;
                            } else {
                                // Without an explicit phone type, the new description is listed as
                                // a phone number type straight away.
                                _phoneNumberTypes.Add(value);
                            }
                        }
                        topObject.Save();
                        // The id is only known after Save and is read back as text, then parsed.
                        result = Int32.Parse(topObject[(int)FieldConstant.EntryId].ToString());
                        // Exists returned false, so no accent- or case-equal key is present and
                        // the exact Add cannot meet a duplicate.
                        _longEntries.Add(value, result);
                        if (ShortDescriptionLength > 0) {
                            _shortEntries.Add(shortDescription, result);
                        }
                    } finally {
                        if (topObject != null) {
                            topObject.CloseDown();
                            ComObject.Release(topObject);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Truncates to ShortDescriptionLength and trims. If the result is taken, it appends 1, 2,
        /// 3… while cutting the base so base plus digits fits. With length 3 and "Canada" taken as
        /// "Can", it tries "Ca1", then "Ca2"; at 10 it tries "C10". A value no longer than the
        /// limit is used untrimmed.
        /// </summary>
        string GetUniqueShortDescription(string value) {
            string shortDescription = null;
            if (value.Length > ShortDescriptionLength) {
                shortDescription = value.Substring(0, ShortDescriptionLength).Trim();
            } else {
                shortDescription = value;
            }
            if (_shortEntries.ContainsKey(shortDescription)) {
                string newShortDescription = null;
                int num = 1;
                do {
                    // Digit count of num: log10(9)+1 = 1.95 gives 1, and log10(10)+1 = 2 gives 2.
                    int numLength = (int)Math.Floor(Math.Log10(num) + 1);
                    newShortDescription = shortDescription.Substring(0, Math.Min(shortDescription.Length, ShortDescriptionLength - numLength)) + num;
                    ++num;
                }
                while (_shortEntries.ContainsKey(newShortDescription));
                shortDescription = newShortDescription;
            }
            return shortDescription;
        }
        
        public int GetEntryId(string value) {
            int entryId;
            // Long descriptions are checked first, so a value matching one entry's long text and
            // another entry's short text returns the long match's id.
            if (_longEntries.TryGetValue(value, out entryId) || _shortEntries.TryGetValue(value, out entryId)) {
                return entryId;
            } else {
                throw new KeyNotFoundException("Entry does not exist in code table.");
            }
        }

        public bool Exists(string value) {
            return _longEntries.ContainsKey(value) || _shortEntries.ContainsKey(value);
        }

        /// <summary>
        /// Does nothing for unknown values. Country entries delete the country record found from
        /// the entry id; other tables delete the table entry itself. If the COM Delete throws, the
        /// dictionaries keep the entry.
        /// </summary>
        public void Delete(string value) {
            if (Exists(value)) {
                IBBTopObject countryTopObject = null;
                IBBTopObject tableEntryTopObject = null;

                try {
                    var entryId = GetEntryId(value);
                  
                    switch (TableNumber) {
                        case ECodeTableNumbers.tbnumCountry:
                            var countryId = SQLHelper.GetCountryIDFromTableEntriesID(SessionContext, entryId);
                            countryTopObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CCountry", countryId, false);
                            countryTopObject.Delete();
                            break;

                        default:
                            tableEntryTopObject = DataObjectBase.CreateTopObject(SessionContext, "RELibB7.CTableEntry", entryId, false);
                            tableEntryTopObject.Delete();
                            break;
                    }

                    // Removing by id from both maps drops the entry's long and short descriptions
                    // together.
                    DeleteEntryIdIfExists(_longEntries, entryId);
                    DeleteEntryIdIfExists(_shortEntries, entryId);

                } finally {
                    if (countryTopObject != null) {
                        countryTopObject.CloseDown();
                        ComObject.Release(countryTopObject);
                    }

                    if (tableEntryTopObject != null) {
                        tableEntryTopObject.CloseDown();
                        ComObject.Release(tableEntryTopObject);
                    }
                }
            }
        }

        private static void DeleteEntryIdIfExists(CodeTableDictionary entries, int entryId) {
            // ToList takes a snapshot first, because removing from the dictionary while
            // enumerating it would throw.
            var matchingEntries = entries.Where(n => n.Value == entryId).ToList();
            if (matchingEntries.Count() > 0) {
                foreach (var t in matchingEntries) {
                    entries.Remove(t.Key);
                }
            }
        }

        /// <summary>
        /// Replaces all three collections with new ones, then fills them from the COM server. The
        /// server object is closed and released in the finally block whether loading succeeds or
        /// not.
        /// </summary>
        void Load() {
            CCodeTablesServer codeTablesSvr = null;

            try {
                codeTablesSvr = ((IBBCOMRoomate)SessionContext).CreateObjectInSameApartment("RELibB7.CCodeTablesServer");
                IBBSessionContext sessionContext = SessionContext;
                codeTablesSvr.Init(ref sessionContext);

                _longEntries = new CodeTableDictionary();
                _shortEntries = new CodeTableDictionary();
                _phoneNumberTypes = new List<string>();

                // Tells the two constructors apart: only the code table constructor sets
                // TableNumber.
                if (TableNumber > 0) {
                    var isPhoneType = TableNumber == ECodeTableNumbers.tbnumPhoneTypes;

                    // Get the long descriptions and entry ids.
                    bool returnFlag = false;
                    object[,] dataArray = codeTablesSvr.CodeTableGetDataArray(TableNumber, false, ref returnFlag);
                    // Columns are entries: row 0 holds entry ids and row 1 holds descriptions. The
                    // loop stops before the upper bound index.
                    for (int index = 0, count = dataArray.GetUpperBound(1); index < count; index++) {
                        string description = (string)dataArray[1, index];
                        // Of several descriptions that differ only in case, accents or surrounding
                        // spaces, the first one read is kept. This also stops Add from throwing.
                        if (!_longEntries.ContainsKey(description)) {
                            int entryId = (int)dataArray[0, index];
                            _longEntries.Add(description, entryId);

                            if (isPhoneType) {
                                EST_PhoneType phoneType = EST_PhoneType.staticentryPhoneTypeTelephoneNumber;
                                EST_PhoneFormat phoneFormat = EST_PhoneFormat.staticentryPhoneFormatNone;
                                // The call fills phoneType by reference. Only telephone and fax
                                // types are listed in PhoneNumberTypes.
                                codeTablesSvr.GetPhoneTypeAndFormat(description, ref phoneType, ref phoneFormat);
                                if (phoneType == EST_PhoneType.staticentryPhoneTypeTelephoneNumber || phoneType == EST_PhoneType.staticentryPhoneTypeFaxNumber) {
                                    _phoneNumberTypes.Add(description);
                                }
                            }
                        }
                    }

                    if (codeTablesSvr.TableHasShortDescription(TableNumber)) {
                        // Get the short descriptions and entry ids.
                        returnFlag = false;
                        dataArray = codeTablesSvr.CodeTableGetDataArray(TableNumber, true, ref returnFlag);
                        for (int index = 0, count = dataArray.GetUpperBound(1); index < count; index++) {
                            string description = (string)dataArray[1, index];
                            if (!_shortEntries.ContainsKey(description)) {
                                int entryId = (int)dataArray[0, index];
                                _shortEntries.Add(description, entryId);
                            }
                        }

                        // Only set here. Static tables and tables without short descriptions keep
                        // 0, which turns off short descriptions in Create and short storage in
                        // TableStorageMode.
                        ShortDescriptionLength = codeTablesSvr.ShortDescriptionLength(TableNumber);
                    }
                } else if (StaticTableNumber > 0) {
                    // Get the long descriptions for static tables.
                    Array staticTableItems = (Array)codeTablesSvr.StaticGetItemDataArray(StaticTableNumber);
                    // Unlike the code table loops, this one includes the upper bound. Each item
                    // key becomes the id of its translated description.
                    for (int index = staticTableItems.GetLowerBound(0), count = staticTableItems.GetUpperBound(0); index <= count; index++) {
                        int itemKey = (int)staticTableItems.GetValue(index);
                        string description = codeTablesSvr.StaticTableTranslation(StaticTableNumber, itemKey);
                        if (!_longEntries.ContainsKey(description)) {
                            _longEntries.Add(description, itemKey);
                        }
                    }
                }
            } finally {
                if (codeTablesSvr != null) {
                    codeTablesSvr.CloseDown();
                    ComObject.Release(codeTablesSvr);
                }
            }
        }

        public ECodeTableNumbers TableNumber {
            get;
            private set;
        }

        public EStaticTableNumbers StaticTableNumber {
            get;
            private set;
        }

        /// <summary>
        /// Kept from construction and used by all later COM calls on this instance.
        /// </summary>
        IBBSessionContext SessionContext {
            get;
            set;
        }

        public int ShortDescriptionLength {
            get;
            private set;
        }

        /// <summary>
        /// Static, so one value is shared by every table. ClearCache resets it, and it is re-read
        /// on each access while caching is off.
        /// </summary>
        static bool? userOptionUseLongDescription;
        public bool UserOptionUseLongDescription {
            get {
                if (userOptionUseLongDescription == null || !EnableCache) {
                    userOptionUseLongDescription = GeneralInfo.GetUserOptionUseLongDescription(SessionContext);
                }

                return userOptionUseLongDescription.Value;
            }
        }

        /// <summary>
        /// Drives a COM form through late-bound InvokeMember calls in order: Init, set TableNumber,
        /// ShowForm, then CloseDown. If a call throws, CloseDown is skipped but the object is still
        /// released.
        /// </summary>
        public static void OpenTableEntryCleanup(ECodeTableNumbers tableNumber, IBBSessionContext sessionContext) {
            object tce = null;
            try {
                tce = ((IBBCOMRoomate)sessionContext).CreateObjectInSameApartment("ConfigAX7.CTableCleanUpForm");
                Type tceType = tce.GetType();
                tceType.InvokeMember("Init", BindingFlags.InvokeMethod, null, tce, new object[] { sessionContext });
                tceType.InvokeMember("TableNumber", BindingFlags.SetProperty, null, tce, new object[] { tableNumber });
                tceType.InvokeMember("ShowForm", BindingFlags.InvokeMethod, null, tce, new object[] { true });
                tceType.InvokeMember("CloseDown", BindingFlags.InvokeMethod, null, tce, null);
            } finally {
                if (tce != null) {
                    ComObject.Release(tce);
                    tce = null;
                }
            }
        }

        /// <summary>
        /// Returns the stored spelling of a matching long description. Otherwise it maps a matching
        /// short description to the long one with the same id, so with "Texas"→5 and "TX"→5, "tx"
        /// gives "Texas". Returns "" when neither matches, and null when a short match has no long
        /// entry.
        /// </summary>
        public string GetLongDescription(string value) {
            var description = "";

            var d = LongDescriptions.FirstOrDefault(r => TableEntriesEqual(r.Key, value));
            // A miss yields the default pair, whose Key is null.
            if (d.Key != null) {
                description = d.Key;
            } else if (ShortDescriptions.ContainsKey(value)) {
                var key = ShortDescriptions[value];
                description = LongDescriptions.FirstOrDefault(e => e.Value == key).Key;
            } 

            return description;
        }

        /// <summary>
        /// Mirror of GetLongDescription with the two maps swapped.
        /// </summary>
        public string GetShortDescription(string value) {
            var description = "";

            var d = ShortDescriptions.FirstOrDefault(r => TableEntriesEqual(r.Key, value));
            if (d.Key != null) {
                description = d.Key;
            } else if (LongDescriptions.ContainsKey(value)) {
                var key = LongDescriptions[value];
                description = ShortDescriptions.FirstOrDefault(e => e.Value == key).Key;
            } 

            return description;
        }

        /// <summary>
        /// Computed once per instance and never reset, not even by ClearCache or by turning caching
        /// off.
        /// </summary>
        StorageMode? _tableStorageMode;
        public StorageMode TableStorageMode {
            get {
                if (!_tableStorageMode.HasValue) {
                    // States always store the short description, whatever the user option says.
                    if (TableNumber == ECodeTableNumbers.tbnumStates) {
                        _tableStorageMode = StorageMode.StoreShortDescription;
                    } else if (ShortDescriptionLength > 0 && !UserOptionUseLongDescription) {
                        _tableStorageMode = StorageMode.StoreShortDescription;
                    } else {
                        _tableStorageMode = StorageMode.StoreLongDescription;
                    }
                }

                return _tableStorageMode.Value;
            }
        }

        public string GetCodeTableDisplayValue(string value) {
            // Null and empty input give "". Whitespace-only input trims to "" and is returned as
            // "".
            if (string.IsNullOrEmpty(value)) {
                return "";
            }

            value = value.Trim();
            if (!string.IsNullOrEmpty(value)) {
                value = FixUpCodeTableValue(value);

                if (!Exists(value)) {
                    // Ensures the lookup below finds the value. The returned id is not needed
                    // here.
                    this.Create(value);
                }

                switch (TableStorageMode) {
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
        
        public static string GetCodeTableDisplayValue(IBBSessionContext sessionContext, ECodeTableNumbers codetableId, string value) {
            if (sessionContext != null) {
                return GetCodeTableServer(codetableId, sessionContext).GetCodeTableDisplayValue(value);
            }

            // Without a session the value comes back untouched, not even trimmed.
            return value;
        }

        public static string FixUpCodeTableValue(string value) {
            // "\r\n" is replaced first, so a Windows line break becomes one space rather than two.
            value = value.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

            // Make sure that we don't submit values that are too long for the table
            if (value.Length > 60) {
                // Trimming after the cut can leave fewer than 60 characters.
                value = value.Substring(0, 60).Trim();
            }
            return value;
        }

        public static string ReplaceDiacritics(string source) {
            if (String.IsNullOrEmpty(source)) {
                return source;
            }
            var output = new StringBuilder();
            // FormD splits accented letters into a base letter plus combining marks. The marks are
            // dropped and the rest is recomposed, so "é" becomes "e".
            var normalizedString = source.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalizedString.Length; i++) {
                char c = normalizedString[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) {
                    output.Append(c);
                }
            }
            return output.ToString().Normalize(NormalizationForm.FormC);
        }

        public static bool TableEntriesEqual(string entry1, string entry2) {
            // Null and empty count as the same value. A whitespace-only string is not empty, so "
            // " does not equal "".
            if (String.IsNullOrEmpty(entry1) && String.IsNullOrEmpty(entry2)) {
                return true;
            } else if (String.IsNullOrEmpty(entry1) || String.IsNullOrEmpty(entry2)) {
                return false;
            } else {
                // For example, "Café " equals "CAFE": accents are removed, then both sides are
                // trimmed and compared ordinally ignoring case.
                return String.Equals(ReplaceDiacritics(entry1).Trim(), ReplaceDiacritics(entry2).Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
