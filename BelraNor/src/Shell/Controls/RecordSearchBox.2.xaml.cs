/*
 * Partial user control that puts "Find a match for" and a given name into its search link text,
 * and declares a record-selected event along with its delegate and an argument type that exposes a
 * view record through a read-only property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;

using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.Shell.Controls
{
    public partial class RecordSearchBox : UserControl
    {

        public delegate void RecordSelected(object sender, RecordSelectedEventArgs e);

        public RecordSearchBox()
        {
            InitializeComponent();
        }

        public void SetValue(string name)
        {
            // For example, SetValue("Smith") makes the link read "Find a match for Smith".
            this.SearchLink.Text = string.Format("Find a match for {0}", name);
        }

        public event RecordSelected OnRecordSelected;
    }

    public class RecordSelectedEventArgs : EventArgs
    {
        private IViewRecord record;

        public IViewRecord Record
        {
            get { return record; }
        }
    }
}
