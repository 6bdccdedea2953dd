/*
 * Lets the user pick a constituent record through a search dialog and hands the pick to listeners.
 * SetValue puts the prompt text in SearchLink. OpenSearch opens the dialog with the plugin session
 * and gets back a record ID. For a positive ID, it loads that record's view with the session and
 * field formatter, wraps the ID and view in RecordSelectedEventArgs, and raises OnRecordSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.Shell.Controls
{
    /// <summary>
    /// Carries the ID and the view of the constituent record picked in the search.
    /// </summary>
    public class RecordSelectedEventArgs : EventArgs
    {
        private IViewRecord record;

        public RecordSelectedEventArgs(int ID, IViewRecord record)
        {
            RecordID = ID;
            this.record = record;
        }
        public int RecordID { get; set; }

        public IViewRecord Record
        {
            get { return record; }
        }
    }
    /// <summary>
    /// Interaction logic for RecordSearchBox.xaml
    /// </summary>
    public partial class RecordSearchBox : UserControl
    {
        public delegate void RecordSelected(object sender,RecordSelectedEventArgs e);
        public event RecordSelected OnRecordSelected;
        public RecordSearchBox()
        {
            InitializeComponent();
        }
        public void SetValue(string name)
        {
            SearchLink.Text = String.Format("Find a match for {0}", name);
        }
        /// <summary>
        /// Its signature fits an event handler. A result of zero or below loads no record and
        /// raises no event, so listeners only ever see positive IDs.
        /// </summary>
        public void OpenSearch(object sender, EventArgs e) {
            int ID = 0;
            ID = RE7DataObjects.Record.ShowConstituentSearch(PluginMain.SessionContext);
            if (ID > 0)
            {
                RecordSelectedEventArgs newEventArgs = new RecordSelectedEventArgs(ID, RE7DataObjects.ViewRecord.LoadRecord(PluginMain.SessionContext, ID, PluginMain.FieldFormatter));
                OnRecordSelected(this, newEventArgs);
            }
        }
    }
}
