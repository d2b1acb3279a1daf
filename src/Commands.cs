/*
 * Declares three routed UI commands as static fields for WPF bindings, each created with one
 * string as both its text and its name, and owned by the Commands type.
 */
using System.Windows.Input;

namespace RenriNex
{
    public class Commands
    {
        public static RoutedUICommand OpenConversationDetails =
            new RoutedUICommand("OpenConversationDetails", "OpenConversationDetails", typeof(Commands));

        public static RoutedUICommand StatusClickInfoOption =
            new RoutedUICommand("StatusClickInfoOption", "StatusClickInfoOption", typeof(Commands));

        public static RoutedUICommand OpenFileInExplorer =
            new RoutedUICommand("OpenFileInExplorer", "OpenFileInExplorer", typeof(Commands));
    }
}
