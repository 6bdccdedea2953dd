/*
 * Declares three WPF routed commands for opening a record, each with display text, a command name
 * and this class as owner. The commands hold no logic, so a view acts on them through a
 * CommandBinding.
 */
using System.Windows.Input;


namespace BelraNor.Shell
{
    public static class ApplicationCommands
    {
        public static RoutedUICommand OpenSummaryRecordCommand = new RoutedUICommand
        (
                "Open record",
                "OpenSummaryRecord",
                typeof(ApplicationCommands)
        );

        public static RoutedUICommand OpenRERecordCommand = new RoutedUICommand
        (
                "Open RE7 record",
                "OpenRERecord",
                typeof(ApplicationCommands)
        );
        
        public static RoutedUICommand OpenWHRecordCommand = new RoutedUICommand
        (
                "Open WH record",
                "OpenWHRecord",
                typeof(ApplicationCommands)
        );
        
    }
}
