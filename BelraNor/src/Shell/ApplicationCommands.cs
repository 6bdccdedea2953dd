/*
 * Defines three routed UI commands for opening a summary, RE7 or WH record, all owned by
 * ApplicationCommands so that command bindings elsewhere can handle them.
 */
using System.Windows.Input;

namespace BelraNor.Shell
{
    public static class ApplicationCommands
    {
        public static RoutedUICommand OpenSummaryRecordCommand = new RoutedUICommand("Open record", "OpenSummaryRecord", typeof(ApplicationCommands));
        public static RoutedUICommand OpenRERecordCommand = new RoutedUICommand("Open RE7 record", "OpenRERecord", typeof(ApplicationCommands));
        public static RoutedUICommand OpenWHRecordCommand = new RoutedUICommand("Open WH record", "OpenWHRecord", typeof(ApplicationCommands));
    }
}
