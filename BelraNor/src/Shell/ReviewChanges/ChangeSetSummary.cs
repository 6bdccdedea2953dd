/*
 * Summarizes one change set for XML storage: its ID, date and change count, plus a display form of
 * the date that is not serialized.
 */
using System;
using System.Xml.Serialization;

namespace BelraNor.Shell.ReviewChanges 
{
    [Serializable]
    public class ChangeSetSummary
    {
        [XmlAttribute]
        public Guid ID { get; set; }

        [XmlAttribute]
        public DateTime ChangeDate { get; set; }

        [XmlAttribute]
        public int ChangeCount { get; set; }

        [XmlIgnore]
        public string ChangeDateDisplay { get { return RecordChange.FormatDateForDisplay(this.ChangeDate); } }
    }
}
