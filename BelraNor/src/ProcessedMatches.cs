/*
 * Stores processed matches as groups for XML streaming, with each group stamped with the time its
 * matches were processed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BelraNor.Settings;

namespace BelraNor
{
    public sealed class ProcessedMatches : RE7Streamable
    {
        #region Fields and Properties

        private List<ProcessedMatchGroup> _matchGroupList;
        /// <summary>
        /// Reading this list never gives null, because the getter creates an empty list on first
        /// access.
        /// </summary>
        [XmlElement(ElementName = "G")]
        public List<ProcessedMatchGroup> MatchGroupList { get { if (this._matchGroupList == null) this._matchGroupList = new List<ProcessedMatchGroup>(); return this._matchGroupList; } set { this._matchGroupList = value; } }
        #endregion

    }
    /// <summary>
    /// A group of matches which were processed at the same time
    /// </summary>
    [Serializable]
    public sealed class ProcessedMatchGroup
    {
        #region Fields and Properties
        [XmlAttribute("T")]
        public DateTime ProcessedTime { get; set; }

        /// <summary>
        /// Unlike MatchGroupList, this list is not created on first read, so it is null on a newly
        /// constructed group.
        /// </summary>
        [XmlElement(ElementName = "M")]
        public List<MatchSelection> MatchList { get; set; }
        #endregion
    }
}
