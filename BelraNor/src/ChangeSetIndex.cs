using System.Collections.Generic;
using System.Xml.Serialization;
using BelraNor.Shell.ReviewChanges;

namespace BelraNor
{
    /// <summary>
    /// Serialized to ChangeSetIndex.xml to maintain a list of available change sets
    /// that history is being maintained for.
    /// </summary>
    public sealed class ChangeSetIndex : RE7Streamable
    {
        private List<ChangeSetSummary> _changeSets;
        /// <summary>
        /// Items serialize as repeated ChangeSet elements with no wrapping list element.
        /// </summary>
        [XmlElement("ChangeSet")]
        public List<ChangeSetSummary> ChangeSets { get { if (this._changeSets == null) this._changeSets = new List<ChangeSetSummary>(); return this._changeSets; } set { this._changeSets = value; } }
    }
}
