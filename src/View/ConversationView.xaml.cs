/*
 * Code-behind for the conversation view; it walks its tree with VisualTreeConfigurator on Loaded,
 * so the walk runs each time the control is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DentalConfig;

#nullable enable


namespace RenriNex.View;

/// <summary>
/// Interaction logic for ConversationView.xaml
/// </summary>
public partial class ConversationView : UserControl
{
	public ConversationView()
	{
        InitializeComponent();

        Loaded += (s, e) =>
        {
            VisualTreeConfigurator.Walk(this);
        };
    }

}
