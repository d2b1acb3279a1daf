/*
 * Code-behind for the quick response view; it walks its tree with VisualTreeConfigurator once,
 * right after InitializeComponent at construction.
 */
using System.Windows.Controls;
using DentalConfig;
using DentalConfig.Utils;

namespace RenriNex.View;

/// <summary>
/// Interaction logic for ConversationQuickResponseView.xaml
/// </summary>
public partial class ConversationQuickResponseView : UserControl
{
	public ConversationQuickResponseView()
	{
		InitializeComponent();
		VisualTreeConfigurator.Walk(this);
	}
}
