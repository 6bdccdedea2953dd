using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelraNor
{
    public sealed class MatchSelections : RE7Streamable
    {
        #region Fields and Properties
        [XmlElement(ElementName = "M")]
        public List<MatchSelection> SelectionList { get; set; }

        [XmlAttribute]
        public bool ProcessingMatches { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Maps TorbeRa IDs to Raiser's Edge IDs; a duplicate TorbeRa ID keeps the last entry,
        /// and a null list gives an empty map.
        /// </summary>
        public IDictionary<int, int?> LoadSelections()
        {
            Dictionary<int, int?> output = new Dictionary<int, int?>();

            if (this.SelectionList != null)
                foreach (MatchSelection selection in this.SelectionList)
                    output[selection.TorbeRaID] = selection.RaisersEdgeID;
            return output;
        }
        #endregion

    }
}
