using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BelraNor.Settings
{
    /// <summary>
    /// Configures how address, capitalization, title and suffix values are to be cleaned up during a synchronization.
    /// </summary>
    public sealed class DataScrubbingSettings : RE7Streamable
    {
        /// <summary>
        /// These fields hold the live lists. They are filled lazily from the ForXml properties or
        /// from the built-in defaults.
        /// </summary>
        private List<AbbreviationEntry> _addressAbbreviations;
        private List<AbbreviationEntry> _titleAbbreviations;
        private List<AbbreviationEntry> _suffixAbbreviations;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DataScrubbingSettings()
        {
            // New instances default to abbreviating addresses, titles and suffixes and to proper
            // capitalization. Cleanup itself stays off until the matching Cleanup flag is set.
            AddressDataScrubMethod = AbbreviationMethod.Abbreviation;
            CapitalizationMethod = CapitalizationMethod.ProperCapitalization;
            TitleDataScrubMethod = AbbreviationMethod.Abbreviation;
            SuffixDataScrubMethod = AbbreviationMethod.Abbreviation;
        }

        /// <summary>
        /// Whether or not to standardize street and city abbreviations
        /// </summary>
        [XmlAttribute]
        public bool CleanupAddressAbbreviations { get; set; }

        /// <summary>
        /// Whether to use abbreviations or full words when cleaning up the street and city values.
        /// </summary>
        [XmlAttribute]
        public AbbreviationMethod AddressDataScrubMethod { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up street and city values.
        /// </summary>
        [XmlArray("AddressAbbreviations")]
        [XmlArrayItem("Item")]
        public List<AbbreviationEntry> AddressAbbreviationsForXml { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up street and city values.
        /// </summary>
        [XmlIgnore]
        public List<AbbreviationEntry> AddressAbbreviations
        {
            get
            {
                // If no stored list is present or the stored list is empty, the built-in defaults
                // are used. Clearing every entry in storage therefore brings the defaults back the
                // next time the list is read.
                if (_addressAbbreviations == null)
                {
                    if (AddressAbbreviationsForXml != null && AddressAbbreviationsForXml.Count > 0)
                    {
                        // This assigns the same list instance, not a copy. Edits made through
                        // AddressAbbreviations change AddressAbbreviationsForXml until Save
                        // replaces it.
                        _addressAbbreviations = AddressAbbreviationsForXml;
                    }
                    else
                    {
                        _addressAbbreviations = new List<AbbreviationEntry>
                        {
                            new AbbreviationEntry { Equivalent = "Alley", Abbreviation = "Al." },
                            new AbbreviationEntry { Equivalent = "Apartment", Abbreviation = "Apt." },
                            new AbbreviationEntry { Equivalent = "Avenue", Abbreviation = "Ave." },
                            new AbbreviationEntry { Equivalent = "Boulevard", Abbreviation = "Blvd." },
                            new AbbreviationEntry { Equivalent = "Center", Abbreviation = "Ctr." },
                            new AbbreviationEntry { Equivalent = "Circle", Abbreviation = "Cir." },
                            new AbbreviationEntry { Equivalent = "Court", Abbreviation = "Ct." },
                            new AbbreviationEntry { Equivalent = "Drive", Abbreviation = "Dr." },
                            new AbbreviationEntry { Equivalent = "Expressway", Abbreviation = "Expy." },
                            new AbbreviationEntry { Equivalent = "Freeway", Abbreviation = "Fwy." },
                            new AbbreviationEntry { Equivalent = "Highway", Abbreviation = "Hwy." },
                            new AbbreviationEntry { Equivalent = "Lane", Abbreviation = "Ln." },
                            new AbbreviationEntry { Equivalent = "Parkway", Abbreviation = "Pkwy." },
                            new AbbreviationEntry { Equivalent = "Place", Abbreviation = "Pl." },
                            new AbbreviationEntry { Equivalent = "PO", Abbreviation = "P.O." },
                            new AbbreviationEntry { Equivalent = "Road", Abbreviation = "Rd." },
                            new AbbreviationEntry { Equivalent = "Street", Abbreviation = "St." },
                            new AbbreviationEntry { Equivalent = "Terrace", Abbreviation = "Ter." }
                        };
                    }
                }

                return _addressAbbreviations;
            }
            set { _addressAbbreviations = value; }
        }

        /// <summary>
        /// Whether or not to standardize capitalization of street and city abbreviations
        /// </summary>
        [XmlAttribute]
        public bool CleanupCapitalization { get; set; }

        /// <summary>
        /// How to handle capitalization when cleaning up the street and city values.
        /// </summary>
        [XmlAttribute]
        public CapitalizationMethod CapitalizationMethod { get; set; }

        /// <summary>
        /// Whether or not to standardize title abbreviations
        /// </summary>
        [XmlAttribute]
        public bool CleanupTitleAbbreviations { get; set; }

        /// <summary>
        /// Whether to use abbreviations or full words when cleaning up the title values.
        /// </summary>
        [XmlAttribute]
        public AbbreviationMethod TitleDataScrubMethod { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up title values.
        /// </summary>
        [XmlArray("TitleAbbreviations")]
        [XmlArrayItem("Item")]
        public List<AbbreviationEntry> TitleAbbreviationsForXml { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up title values.
        /// </summary>
        [XmlIgnore]
        public List<AbbreviationEntry> TitleAbbreviations
        {
            get
            {
                // This follows the same rule as addresses: a stored non-empty list wins, and
                // otherwise the defaults below are used.
                if (_titleAbbreviations == null)
                {
                    if (TitleAbbreviationsForXml != null && TitleAbbreviationsForXml.Count > 0)
                    {
                        _titleAbbreviations = TitleAbbreviationsForXml;
                    }
                    else
                    {
                        _titleAbbreviations = new List<AbbreviationEntry>
                        {
                            new AbbreviationEntry { Equivalent = "Mister", Abbreviation = "Mr." },
                            new AbbreviationEntry { Equivalent = "Ms", Abbreviation = "Ms." },
                            new AbbreviationEntry { Equivalent = "Miss", Abbreviation = "Miss" },
                            new AbbreviationEntry { Equivalent = "Mrs", Abbreviation = "Mrs." },
                            new AbbreviationEntry { Equivalent = "Doctor", Abbreviation = "Dr." },
                            new AbbreviationEntry { Equivalent = "Professor", Abbreviation = "Prof." },
                            new AbbreviationEntry { Equivalent = "Honorable", Abbreviation = "Hr." },
                            new AbbreviationEntry { Equivalent = "Reverend", Abbreviation = "Rev." },
                            new AbbreviationEntry { Equivalent = "Saint", Abbreviation = "St." }
                        };
                    }
                }

                return _titleAbbreviations;
            }
            set { _titleAbbreviations = value; }
        }

        /// <summary>
        /// Whether or not to standardize suffix abbreviations
        /// </summary>
        [XmlAttribute]
        public bool CleanupSuffixAbbreviations { get; set; }

        /// <summary>
        /// Whether to use abbreviations or full words when cleaning up the sufixe values.
        /// </summary>
        [XmlAttribute]
        public AbbreviationMethod SuffixDataScrubMethod { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up suffix values.
        /// </summary>
        [XmlArray("SuffixAbbreviations")]
        [XmlArrayItem("Item")]
        public List<AbbreviationEntry> SuffixAbbreviationsForXml { get; set; }

        /// <summary>
        /// A collection of abbreviations/equivalents that can be used for easily cleaning up suffix values.
        /// </summary>
        [XmlIgnore]
        public List<AbbreviationEntry> SuffixAbbreviations
        {
            get
            {
                // This follows the same rule as addresses, with a two-entry default list.
                if (_suffixAbbreviations == null)
                {
                    if (SuffixAbbreviationsForXml != null && SuffixAbbreviationsForXml.Count > 0)
                    {
                        _suffixAbbreviations = SuffixAbbreviationsForXml;
                    }
                    else
                    {
                        _suffixAbbreviations = new List<AbbreviationEntry>
                        {
                            new AbbreviationEntry { Equivalent = "Senior", Abbreviation = "Sr." },
                            new AbbreviationEntry { Equivalent = "Junior", Abbreviation = "Jr." }
                        };
                    }
                }

                return _suffixAbbreviations;
            }
            set { _suffixAbbreviations = value; }
        }

        /// <summary>
        /// Save includes checks for valid entries
        /// </summary>
        /// <param name="sc"></param>
        public override void Save(Eltelix.PIA.RE7.BBInterfaces.IBBSessionContext sc)
        {
            // Entries that are null or have a blank side are dropped before storing. The ForXml
            // property is then pointed at the filtered list so that the serializer writes only
            // valid entries.
            _addressAbbreviations = AddressAbbreviations != null ? AddressAbbreviations.Where(IsValidEntry).ToList() : null;
            // The list is read through the getter, so a stored list that was never accessed is
            // kept, and the defaults are used when nothing was stored.
            AddressAbbreviationsForXml = _addressAbbreviations;
            // If no valid address entries remain, cleanup is switched off so that a sync does not
            // run with an empty table.
            if (_addressAbbreviations == null || _addressAbbreviations.Count == 0)
                CleanupAddressAbbreviations = false;

            _titleAbbreviations = TitleAbbreviations != null ? TitleAbbreviations.Where(IsValidEntry).ToList() : null;
            TitleAbbreviationsForXml = _titleAbbreviations;
            if (_titleAbbreviations == null || _titleAbbreviations.Count == 0)
                CleanupTitleAbbreviations = false;

            _suffixAbbreviations = SuffixAbbreviations != null ? SuffixAbbreviations.Where(IsValidEntry).ToList() : null;
            SuffixAbbreviationsForXml = _suffixAbbreviations;
            if (_suffixAbbreviations == null || _suffixAbbreviations.Count == 0)
                CleanupSuffixAbbreviations = false;

            // Filtering happens before base.Save so that the persisted XML reflects the cleaned
            // lists.
            base.Save(sc);
        }

        /// <summary>
        /// An entry is valid only when it is non-null and both Equivalent and Abbreviation contain
        /// non-whitespace text.
        /// </summary>
        private static bool IsValidEntry(AbbreviationEntry entry)
        {
            return entry != null && !string.IsNullOrWhiteSpace(entry.Equivalent) && !string.IsNullOrWhiteSpace(entry.Abbreviation);
        }
    }

    /// <summary>
    /// Used by AddressAbbreviations | TitleAbbreviations | SuffixAbbreviations to serialize abbreviations into the XML as a collection
    /// of item elements.
    /// </summary>
    [System.Serializable]
    public class AbbreviationEntry
    {
        /// <summary>
        /// The words/equivalents used when performing replacements (example: Avenue, Alley, Senior, Boulevard).
        /// </summary>
        [XmlAttribute("E")]
        public string Equivalent { get; set; }

        /// <summary>
        /// The abbreviation used when performing replacements (examples: Ave., Al., Sr., Blvd.).
        /// </summary>
        [XmlAttribute("A")]
        public string Abbreviation { get; set; }
    }
}
