using System.Windows.Controls;

namespace RenriNex.View
{
    /// <summary>
    /// Interaction logic for MainLoginView.xaml
    /// </summary>
    public partial class MainLoginView : UserControl
    {
        /// <summary>
        /// View with no logic beyond loading its XAML.
        /// </summary>
        public MainLoginView()
        {
            InitializeComponent();
        }
    }
}
