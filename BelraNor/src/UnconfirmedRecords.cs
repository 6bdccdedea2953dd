/*
 * Carries a set of unconfirmed records plus match tallies, role-change details and a refresh flag,
 * shaped for XmlSerializer: counts and flags become attributes and each record becomes an "R"
 * element. The refresh date reaches XML only through a string property that formats and parses it,
 * while the typed property beside it filters out MinValue.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BelraNor.Settings;

namespace BelraNor
{
    public sealed class UnconfirmedRecords : RE7Streamable
    {
        #region Fields and Properties

        private List<UnconfirmedRecord> _recordList;
        /// <summary>
        /// The getter creates the list on first read, so callers and the serializer never see null;
        /// assigning null only defers creation to the next read.
        /// </summary>
        [XmlElement(ElementName = "R")]
        public List<UnconfirmedRecord> RecordList { get { if (this._recordList == null) this._recordList = new List<UnconfirmedRecord>(); return this._recordList; } set { this._recordList = value; } }

        private DateTimeOffset? _LastRefreshedDate;

        [XmlAttribute]
        public int SingleMatches { get; set; }
        [XmlAttribute]
        public int MultipleMatches { get; set; }
        [XmlAttribute]
        public int NoMatches { get; set; }        
        /// <summary>
        /// Writes a round-trip text form with fractional seconds and offset, e.g.
        /// "2020-01-02T03:04:05.0000000+01:00"; null leaves the element out.
        /// </summary>
        [XmlElement("LastRefreshedDate")]
        public string LastRefreshedDateForXml
        {
            get { return (LastRefreshedDate == null) ? null : LastRefreshedDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"); }
            // Parse throws on text that is not a valid date.
            set { LastRefreshedDate = (value == null) ? (DateTimeOffset?)null : DateTimeOffset.Parse(value); }
        }
        /// <summary>
        /// Hidden from XML so that the date is written only once, through LastRefreshedDateForXml.
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset? LastRefreshedDate
        {
            // A stored MinValue is treated as no date and reads back as null.
            get { return (this._LastRefreshedDate.HasValue && this._LastRefreshedDate.Value.DateTime != DateTime.MinValue && this._LastRefreshedDate != DateTimeOffset.MinValue) ? this._LastRefreshedDate : (DateTimeOffset?)null; }
            set { this._LastRefreshedDate = value; }
        }
        [XmlAttribute]
        public bool RolesChanged { get; set; }
        [XmlAttribute]
        public string OriginalRoleList { get; set; }
        [XmlAttribute]
        public string NewRoleList { get; set; }
        [XmlAttribute]
        public bool NeedsRefresh { get; set; }
        #endregion
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to build instances.
        /// </summary>
        public UnconfirmedRecords()
        {
            
        }

    }
    [Serializable]
    public class UnconfirmedRecord
    {
        #region Fields and Properties
        /// <summary>
        /// Written as the attribute "ID" rather than under the property name.
        /// </summary>
        [XmlAttribute("ID")]
        public int TorbeRaID { get; set; }

        #endregion
    }
}
