/*
 * Holds new record matches for XML streaming; each match pairs a TorbeRa ID with a Raiser's Edge
 * ID that may be null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BelraNor.Settings;

namespace BelraNor
{
    public sealed class NewRecordMatches : RE7Streamable
    {
        #region Fields and Properties

        private List<MatchSelection> _selectionList;
        /// <summary>
        /// Reading this list never gives null, because the getter creates an empty list on first
        /// access.
        /// </summary>
        [XmlElement(ElementName = "M")]
        public List<MatchSelection> SelectionList { get { if (this._selectionList == null) this._selectionList = new List<MatchSelection>(); return this._selectionList; } set { this._selectionList = value; } }

        #endregion
    }
    [Serializable]
    public class MatchSelection
    {
        [XmlAttribute("WH")]
        public int TorbeRaID { get; set; }

        [XmlIgnore]
        public int? RaisersEdgeID { get; set; }

        [XmlAttribute("RE")]
        public int RaisersEdgeID_Value { get { return this.RaisersEdgeID.Value; } set { this.RaisersEdgeID = value; } }

        /// <summary>
        /// The XmlSerializer writes the RE attribute only when this is true. A null ID is therefore
        /// left out and never reaches the Value getter, which would throw.
        /// </summary>
        public bool RaisersEdgeID_ValueSpecified { get { return this.RaisersEdgeID != null; } }
    }
}
