using System.Windows.Input;

namespace RenriNex
{
    /// <summary>
    /// Routed commands shared by the connector's views; each command's name and text are the same
    /// string.
    /// </summary>
    public class Commands
    {
        public static RoutedUICommand OpenConversationDetails = new RoutedUICommand("OpenConversationDetails", "OpenConversationDetails", typeof(Commands));
        public static RoutedUICommand StatusClickInfoOption = new RoutedUICommand("StatusClickInfoOption", "StatusClickInfoOption", typeof(Commands));

        public static RoutedUICommand OpenFileInExplorer = new RoutedUICommand("OpenFileInExplorer", "OpenFileInExplorer", typeof(Commands));
    }
}
