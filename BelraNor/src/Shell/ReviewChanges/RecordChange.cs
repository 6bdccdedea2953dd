/*
 * Describes changes to records as XML-serializable rows, with a subclass that adds the matching
 * records, and a grid post-processor. The post-processor blanks the name and date of rows that
 * repeat the record and date of the row above, so that each group shows them once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using BelraNor.Shell.Controls;

namespace BelraNor.Shell.ReviewChanges
{
    public class RecordChange
    {
        [XmlAttribute("ID")]
        public int RecordId { get; set; }
        [XmlAttribute("N")]
        public string Name { get; set; }
        /// <summary>
        /// XmlSerializer checks this companion property, so the N attribute is written only when
        /// Name has text.
        /// </summary>
        public bool NameSpecified { get { return !string.IsNullOrEmpty(Name); } }
        /// <summary>
        /// The "date" data type writes only the date part of the value.
        /// </summary>
        [XmlElement("D", DataType="date")]
        public DateTime? ChangeDate { get; set; }
        [XmlIgnore]
        public string ChangeDateDisplay
        {
            get
            {
                if (!ChangeDate.HasValue)
                    return "";
                return FormatDateForDisplay(ChangeDate.Value);
            }
        }

        /// <summary>
        /// For example, today's date gives "today", the day before gives "yesterday", and any other
        /// day gives the current culture's short date.
        /// </summary>
        public static string FormatDateForDisplay(DateTime d)
        {
            if (d.Date == DateTime.Today)
                return "today";
            if (d.Date == DateTime.Today.AddDays(-1))
                return "yesterday";
            return d.ToShortDateString();
        }
    }
    public class RecordAddition : RecordChange
    {
        internal SyncItem SyncItem { get; set; }
        public SummaryItem MatchKey { get; set; }
        public IList<SummaryItem> MatchValues { get; set; }
        public Visibility MatchedRecordVisibility
        {
            // Hidden rather than Collapsed, so the row keeps its layout space when there are no
            // matches.
            get { return MatchValues.Count > 0 ? Visibility.Visible : Visibility.Hidden; }
        }
    }
    public class RecordChangeListPostProcessor : UserControl, IDataGridPostProcessor
    {
        /// <summary>
        /// Edits the items in place and depends on their order, so only neighbouring rows are
        /// merged. Blanked rows do not update the tracked values, so in a run (5, d), (5, d), (5,
        /// d) the second and third rows both lose their name and date.
        /// </summary>
        public System.Collections.IEnumerable Process(System.Collections.IEnumerable input)
        {
            var items = input.Cast<RecordChange>();
            int currentId = -1;
            DateTime? currentDate = null;
            foreach (var item in items)
            {
                if (item.RecordId == currentId && item.ChangeDate == currentDate)
                {
                    item.Name = "";
                    item.ChangeDate = null;
                }
                else
                {
                    currentId = item.RecordId;
                    currentDate = item.ChangeDate;
                }
            }
            // Returns the same sequence, with its repeated rows now blanked.
            return input;
        }
    }
}
